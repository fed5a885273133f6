/*
 * Starts a TwoWayServer on a free loopback port for each test, with RecordingHandler answering
 * ordinary requests. The tests exercise the server from three sides: HttpClient requests,
 * TwoWayClient long polls on a push url, and raw request lines over a TcpClient. Pushed content
 * reaches only a poll that has begun, so the push tests repeat a push until the observer sees it.
 * Dispose stops the server after each test.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DALRORO.Utility.SimpleHttpServer.Client;
using DALRORO.Utility.SimpleHttpServer.Common;
using DALRORO.Utility.SimpleHttpServer.Helpers;
using DALRORO.Utility.SimpleHttpServer.Server;
using DALRORO.Utility.SimpleHttpServer.TwoWayClient;
using DALRORO.Utility.SimpleHttpServer.TwoWayServer;
using Xunit;

namespace DALRORO.Profiler.Tests
{
    /// <summary>
    /// Answers each request on an ordinary url with 200 "got it" and keeps the last request and
    /// the bodies of all.
    /// </summary>
    class RecordingHandler : IHttpTwoWayServerHandler
    {
        /// <summary>
        /// Set only on a successful start; the constructor waits on it for at most five seconds.
        /// </summary>
        public readonly ManualResetEvent Started = new ManualResetEvent(false);
        /// <summary>
        /// Filled from server threads, hence a thread-safe collection.
        /// </summary>
        public readonly BlockingCollection<string> Bodies = new BlockingCollection<string>();
        /// <summary>
        /// Stays null while no ordinary request reaches the handler, which the 408 and refusal
        /// tests assert.
        /// </summary>
        public IHttpRequest LastRequest;

        public void OnHttpServerStart(bool ok, string message) { if (ok) Started.Set(); }
        public void OnHttpServerStop(string message) { }
        public void OnHttpServerError(string message) { }
        public void OnHttpSessionStart(IHttpSession session) { }
        public void OnHttpSessionStop(IHttpSession session) { }

        public void OnHttpSessionRequest(IHttpSession session, IHttpRequest request, IResponseHeaders headers)
        {
            LastRequest = request;
            Bodies.Add(Encoding.UTF8.GetString(request.MessageBody));
            // The headers object the server passes in goes back with the reply.
            session.SendResponse(HttpStatusCode.OK, headers, Encoding.UTF8.GetBytes("got it"));
        }

        public void Push(string url, string contentType, byte[] content) { }
        public void Push(string url, string contentType, byte[] content, PushCompletedHandler completed, object context) { }
    }

    public class HttpTests : IDisposable
    {
        readonly RecordingHandler m_handler = new RecordingHandler();
        readonly TwoWayServer m_server = new TwoWayServer();
        readonly HttpAddress m_address;

        public HttpTests()
        {
            // Binding to port 0 lets the system pick a free port, which is read back and released
            // so the server can take it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            m_address = new HttpAddress("localhost", port);
            m_server.Start(m_handler, port);
            // The test waits for OnHttpServerStart to signal success before any request is sent.
            Assert.True(m_handler.Started.WaitOne(5000));
        }

        public void Dispose()
        {
            m_server.Stop(false);
        }

        [Fact]
        public void PostBringsBodyAndQueryToTheHandler()
        {
            WebHeaderCollection headers;
            byte[] content;
            // The query must be split from the path and %20 decoded to a space, as the assertions
            // on Url and Params check.
            HttpStatusCode status = new HttpClient().Post(m_address, "/request?name=a%20b&id=7", Encoding.UTF8.GetBytes("body"), out headers, out content);

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("got it", Encoding.UTF8.GetString(content));
            Assert.Equal("/request", m_handler.LastRequest.Url);
            Assert.Equal("a b", m_handler.LastRequest.Params["name"]);
            Assert.Equal("7", m_handler.LastRequest.Params["id"]);
            Assert.Equal("body", Encoding.UTF8.GetString(m_handler.LastRequest.MessageBody));
        }

        /// <summary>
        /// A client observing /observe that collects the content of each 200 it gets.
        /// </summary>
        TwoWayClient Observe(BlockingCollection<string> received)
        {
            TwoWayClient client = new TwoWayClient();
            client.ObserveUrlEvent += (sender, e) =>
            {
                // Only 200 results are collected; other event kinds and statuses, such as a 408
                // for an idle poll, are ignored.
                ObserveUrlOKEventArgs ok = e as ObserveUrlOKEventArgs;
                if (ok != null && ok.Status == HttpStatusCode.OK)
                    received.Add(Encoding.UTF8.GetString(ok.Content));
            };
            client.AddUrlObserver("/observe");
            // The tests set Address back to null when they are done with the client.
            client.Address = m_address;
            return client;
        }

        /// <summary>
        /// Content is kept only for polls that have begun, so push until the text comes back.
        /// </summary>
        bool PushUntilObserved(BlockingCollection<string> received, string text)
        {
            string got;
            // With 200 tries and up to 100 ms of waiting each, a push that never arrives fails the
            // test after roughly 20 seconds.
            for (int i = 0; i < 200; i++)
            {
                m_server.Push("/observe", "text/plain", Encoding.UTF8.GetBytes(text));
                // A taken item that differs from the text, such as a late copy of an earlier push,
                // is dropped and the loop pushes again.
                if (received.TryTake(out got, 100) && got == text)
                    return true;
            }
            return false;
        }

        [Fact]
        public void PushedContentReachesAnObserver()
        {
            // The push url is registered before any client polls it.
            m_server.StartPush("/observe");
            BlockingCollection<string> received = new BlockingCollection<string>();
            TwoWayClient client = Observe(received);

            Assert.True(PushUntilObserved(received, "hello"));
            client.Address = null;
        }

        [Fact]
        public void ObservingAUrlAgainLeavesOneLoop()
        {
            // Each loop and session holds a pool thread; with enough of them the second loop
            // starts at once instead of waiting for the pool to grow.
            ThreadPool.SetMinThreads(32, 32);
            m_server.StartPush("/observe");
            BlockingCollection<string> received = new BlockingCollection<string>();
            TwoWayClient client = Observe(received);
            Assert.True(PushUntilObserved(received, "first"));

            // The first loop is still waiting on its long poll when the url is observed again.
            client.RemoveUrlObserver("/observe");
            client.AddUrlObserver("/observe");
            // Repeated pushes can leave extra copies of "first" and "again" in the collection; the
            // final check filters both out.
            Assert.True(PushUntilObserved(received, "again"));

            // From now on each push is to come back once, from the one loop left.
            string[] pushed = Enumerable.Range(0, 20).Select(i => i.ToString()).ToArray();
            foreach (string text in pushed)
            {
                m_server.Push("/observe", "text/plain", Encoding.UTF8.GetBytes(text));
                // The pause lets the loop begin its next poll, since content pushed while no poll
                // has begun is not kept.
                Thread.Sleep(100);
            }
            // A last wait lets the final push arrive before the client is stopped.
            Thread.Sleep(500);
            client.Address = null;
            // An exact, ordered match means each of the 20 pushes came back exactly once.
            Assert.Equal(pushed, received.Where(text => text != "first" && text != "again"));
        }

        [Fact]
        public void LongPollWithNothingPushedGets408AfterPushTimeout()
        {
            // With a one-second push timeout the poll is answered 408 after about that long. The
            // 900 ms lower bound allows for timer slack.
            m_server.PushTimeout = 1000;
            m_server.StartPush("/observe");

            Stopwatch watch = Stopwatch.StartNew();
            Assert.Equal(HttpStatusCode.RequestTimeout, new HttpClient().Get(m_address, "/observe"));
            Assert.InRange(watch.ElapsedMilliseconds, 900, 10000);
            // The server answers the timed-out poll itself, so the handler never sees a request.
            Assert.Null(m_handler.LastRequest);
        }

        [Theory]
        [InlineData("PUT /x HTTP/1.1", "405")]
        [InlineData("GET /x?a=1&a=2 HTTP/1.1", "400")]
        [InlineData("GET /x?a HTTP/1.1", "400")]
        public void RequestParserRefusals(string requestLine, string status)
        {
            // A raw socket sends the request line exactly as written, including a repeated
            // parameter and one without a value.
            using (TcpClient tcp = new TcpClient(m_address.Host, m_address.Port))
            {
                NetworkStream stream = tcp.GetStream();
                byte[] request = Encoding.ASCII.GetBytes(requestLine + "\r\nHost: localhost\r\n\r\n");
                stream.Write(request, 0, request.Length);
                string statusLine = new StreamReader(stream).ReadLine();
                // Only the status code is checked: PUT gets 405, and a repeated or valueless
                // parameter gets 400.
                Assert.StartsWith("HTTP/1.1 " + status, statusLine);
            }
            // Refused requests are answered before the handler is called.
            Assert.Null(m_handler.LastRequest);
        }
    }
}
