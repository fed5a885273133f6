// Stand-in for the profiler's viewer, which is not part of this code. It runs the project's own
// TwoWayServer on the runtime's control port (4515, or the port given), answers each request on
// /request-to-profiler with 200 and prints its body (the runtime's messages and reports), and pushes
// each line typed on standard input to the runtime's long poll on /observe-profiler as a command,
// such as <takesnapshot/> or <clearcounters/>.
using System;
using System.Net;
using System.Text;
using DALRORO.Utility.SimpleHttpServer.Common;
using DALRORO.Utility.SimpleHttpServer.Helpers;
using DALRORO.Utility.SimpleHttpServer.TwoWayServer;

namespace DALRORO.ProfilerViewer
{
    class Viewer : IHttpTwoWayServerHandler
    {
        readonly TwoWayServer m_server;

        public Viewer(TwoWayServer server)
        {
            m_server = server;
        }

        public void OnHttpServerStart(bool ok, string message) { Console.WriteLine(message); }
        public void OnHttpServerStop(string message) { Console.WriteLine(message); }
        public void OnHttpServerError(string message) { Console.WriteLine(message); }
        public void OnHttpSessionStart(IHttpSession session) { }
        public void OnHttpSessionStop(IHttpSession session) { }

        public void OnHttpSessionRequest(IHttpSession session, IHttpRequest request, IResponseHeaders headers)
        {
            if (request.Url != "/request-to-profiler")
            {
                session.SendResponse(HttpStatusCode.NotFound);
                return;
            }
            session.SendResponse(HttpStatusCode.OK);
            Console.WriteLine(Encoding.UTF8.GetString(request.MessageBody));
        }

        public void Push(string url, string contentType, byte[] content)
        {
            m_server.Push(url, contentType, content);
        }

        public void Push(string url, string contentType, byte[] content, PushCompletedHandler completed, object context)
        {
            m_server.Push(url, contentType, content, completed, context);
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 4515;
            TwoWayServer server = new TwoWayServer();
            Viewer viewer = new Viewer(server);
            server.StartPush("/observe-profiler");
            server.Start(viewer, port);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                    viewer.Push("/observe-profiler", "text/xml; charset=\"utf-8\"", Encoding.UTF8.GetBytes(line.Trim()));
            }
            server.Stop(false);
        }
    }
}
