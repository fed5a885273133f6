/*
 * Runs one HTTP/1.1 connection on a thread-pool thread. The constructor queues SessionThreadEntry,
 * which reads requests one after another from the socket, adds the request cookies to fresh
 * response headers and passes both to the server handler. It stops when the client asks to close,
 * the stream fails or parsing fails, and parse or internal errors get a status response before the
 * loop ends. The state callback is told true before the first request and false when the loop
 * exits. CloseSession then half-closes the socket, drains what is left and closes it, with a timer
 * that forces the close if the peer never finishes.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Text;
using System.IO;
using DALRORO.Utility.Logging;

namespace DALRORO.Utility.SimpleHttpServer.Common
{
    // one session per TCP connection, basically a thread that handles HTTP requests and responses

    internal class HttpSession : IHttpSession
    {
		static Logger s_logger = LogManager.Instance.CreateLogger("HttpSession", LogLevel.Warning);

        /// <summary>
        /// Milliseconds that CloseSession waits for the peer to finish sending before the timer
        /// closes the socket anyway.
        /// </summary>
        private const int s_CloseTimeout = 2000;
        private readonly Server.IHttpServerHandler m_handler;
        private readonly Socket m_socket;
        private readonly HttpSessionStateChanged m_StateChanged;
        /// <summary>
        /// Serializes ShutdownConnection, which can run on the timer thread and also directly at
        /// the end of CloseSession.
        /// </summary>
        private object m_shutdownLock = new object();

        #region SessionThreadEntry

        public HttpSession(Server.IHttpServerHandler handler, Socket socket, HttpSessionStateChanged stateChanged)
        {
            m_handler = handler;
            m_socket = socket;
            m_StateChanged = stateChanged;

            s_logger.Info("HttpSession: m_socket.Con={0}", m_socket.Connected);

            // Handling starts as soon as the object is constructed, and the queued delegate keeps
            // a reference to it.
            Helpers.ThreadPoolHelper.StartThread(SessionThreadEntry, null);
        }

        public void SessionThreadEntry(object o)
        {
            s_logger.Info("SessionThreadEntry: m_socket.Con={0}", m_socket.Connected);

            Thread.CurrentThread.Name = "HttpSession " + GetHashCode();

            // Reported before the loop, so the server counts the session even if its first request
            // fails.
            if (m_StateChanged != null) m_StateChanged(this, true);
            try
            {
                using (var stream = new NetworkStream(m_socket))
                {
                    while (m_socket.Connected)
                    {
                        try
                        {
                            s_logger.Info("SessionThreadEntry: parse request");
                            var request = RequestParser.Parse(stream);
                            if (request == null)
                                break;

                            var headers = new ResponseHeaders();

                            // Each cookie string the client sent is added to the response headers,
                            // which FormatResponseHeaders writes out as Set-Cookie lines.
                            headers.SetCookie(request.HeadersImpl.Cookies);
                            
                            // This loop sends nothing itself after the handler returns, so the
                            // handler must answer through SendResponse.
                            m_handler.OnHttpSessionRequest(this, request, headers);

                            // Connection: close, in any letter case, ends the loop after this
                            // request; otherwise the next request is read from the same stream.
                            if (request.HeadersImpl.ConnectionClose)
                                break;
                        }
                        catch (ThreadAbortException)
                        {
                            break;
                        }
                        catch (IOException)
                        {
                            // ReadLine reports a closed connection as IOException, so the session
                            // ends here without a response.
                            break;
                        }
                        catch (RequestParserException ex)
                        {
                            s_logger.Exception("SessionThreadEntry: rpex", ex);
                            // Answers with the status carried by the exception, e.g. 405 for an
                            // unsupported method, with its message as a plain-text body.
                            SendResponse(ex.Status, ex.Message);
                            break;
                        }
                        catch (Exception ex)
                        {
                            s_logger.Exception("SessionThreadEntry: ex", ex);
                            SendResponse(HttpStatusCode.InternalServerError, ex.Message);
                            break;
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit from the loop, so a session whose start was reported always
                // reports its stop.
                if (m_StateChanged != null) m_StateChanged(this, false);
                CloseSession();

                s_logger.Info("SessionThreadEntry: done");
            }
        }

        private void ShutdownConnection(object unused)
        {
            s_logger.Info("ShutdownConnection, con={0}", m_socket.Connected);

            lock (m_shutdownLock)
            {
                try
                {
                    // Shutdown is skipped on a socket that is no longer connected; Close runs
                    // either way.
                    if (m_socket.Connected)
                        m_socket.Shutdown(SocketShutdown.Receive);
                    m_socket.Close();
                }
                catch (IOException ex)
                {
                    s_logger.Warning("ShutdownConnection: IOException: {0}", ex.Message);
                }
                catch (Exception ex)
                {
                    s_logger.Exception("ShutdownConnection", ex);
                }
            }
        }

        /// <summary>
        /// Shuts down sending first so the peer sees end of stream, then reads and discards input
        /// until the peer closes its side. If that takes longer than s_CloseTimeout, the timer
        /// closes the socket from another thread, the blocked ReadByte fails, and that exception is
        /// swallowed below.
        /// </summary>
        private void CloseSession()
        {
            s_logger.Info("CloseSession, con={0}", m_socket.Connected);

            var closeTimerCallback = new TimerCallback(ShutdownConnection);
            try
            {
                if (m_socket.Connected)
                {
                    m_socket.Shutdown(SocketShutdown.Send);

                    // Due time s_CloseTimeout with an Infinite period makes the timer fire at most
                    // once; disposing it after a timely drain stops a callback that has not
                    // started yet.
                    using (var timer = new Timer(closeTimerCallback, null, s_CloseTimeout, Timeout.Infinite))
                    {
                        using (var stream = new NetworkStream(m_socket))
                        {
                            while (stream.ReadByte() != -1)
                            {
                                // WAIT
                            }
                        }
                    }
                }
            }
            catch (IOException)
            { }
            catch (Exception ex)
            {
                s_logger.Exception("ShutdownConnection", ex);
            }

            // Closes the socket here whether the drain ended normally, timed out or failed.
            closeTimerCallback(null);
        }

        #endregion SessionThreadEntry


        #region Public methods

        /// <summary>
        /// Socket.Connected only reflects the last operation, so a zero-byte non-blocking send
        /// refreshes it first. Any send error is ignored because only the updated flag matters, and
        /// the blocking mode is restored afterwards.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                Socket s = m_socket;
                if (s == null)
                    return false;

                bool prevBlocking = s.Blocking;
                s.Blocking = false;
                try
                {
                    try
                    {
                        // dummy send, fails if disconnected
                        s.Send(new byte[0]);
                    }
                    catch (Exception)
                    { }
                }
                finally
                {
                    s.Blocking = prevBlocking;
                }

                return s.Connected;
            }
        }

        public override string ToString()
        {
            // RemoteEndPoint is read only while connected; a closed socket gives the placeholder
            // text.
            if (!m_socket.Connected)
                return "(not connected)";

            return m_socket.RemoteEndPoint.ToString();
        }

        public bool SendResponse(HttpStatusCode status)
        {
            return SendResponse(status, null);
        }

        /// <summary>
        /// A null message sends an empty body; otherwise the message goes out as UTF-8 with the
        /// default response headers.
        /// </summary>
        public bool SendResponse(HttpStatusCode status, string message)
        {
            IResponseHeaders response = new ResponseHeaders();
            var content = message != null ? Encoding.UTF8.GetBytes(message) : null;
            return SendResponse(status, response, content);
        }

        /// <summary>
        /// Writes the status line, the headers, a blank line and the body. Content-Length is always
        /// replaced by the body size, e.g. a 2-byte body gives "2" and null content gives "0".
        /// Returns true when both writes succeed; on any failure it logs, closes the session and
        /// returns false.
        /// </summary>
        public bool SendResponse(HttpStatusCode status, IResponseHeaders headers, byte[] content)
        {
            if (content == null)
                content = new byte[0];

            // the client expects content
            headers.ContentLength = content.Length.ToString();

            StringBuilder builder = new StringBuilder();
            // The reason phrase is the enum name, e.g. HttpStatusCode.NotFound gives "HTTP/1.1 404
            // NotFound".
            builder.Append(string.Format("HTTP/1.1 {0} {1}\r\n", (int)status, status));
            builder.Append(FormatResponseHeaders(headers));
            builder.Append("\r\n");
            byte[] bytes = Encoding.UTF8.GetBytes(builder.ToString());

            DefaultLogger.Instance.Trace("SendResponse status={0} headers={1}", status, builder.ToString());

            try
            {
                // A NetworkStream built from a socket alone does not own it, so disposing the
                // stream leaves the connection open for the next request.
                using (var stream = new NetworkStream(m_socket))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Write(content, 0, content.Length);
                }
                return true;
            }
            catch (IOException ex)
            {
                s_logger.Warning("SendResponse: {0}", ex.Message);
                CloseSession();
            }
            catch (Exception ex)
            {
                s_logger.Exception("SendResponse", ex);
                CloseSession();
            }

            return false;
        }

        #endregion Public methods

        /// <summary>
        /// Headers with a null or empty value are left out. Lines use "Name:Value" with no space,
        /// and each non-null cookie becomes its own Set-Cookie line after the regular headers.
        /// </summary>
        string FormatResponseHeaders(IResponseHeaders headers)
        {
            var builder = new StringBuilder();
            foreach (var header in headers)
                if (!string.IsNullOrEmpty(header.Value))
                    builder.Append(string.Format("{0}:{1}\r\n", header.Key, header.Value));

            foreach (string c in headers.Cookies)
                if (c != null)
                    builder.Append(string.Format("Set-Cookie:{0}\r\n", c));

            return builder.ToString();
        }
    }
}
