/*
 * Listens for TCP connections and hands each one to a new HttpSession. Start wraps the caller's
 * handler and queues StartThreadEntry, which opens the listener on every local address, reports
 * the outcome through OnHttpServerStart and then accepts sockets until IsRunning turns false. Stop
 * clears IsRunning, stops the listener, which breaks the pending accept, and drops the handler;
 * the start and stop paths lock the same instance. Sessions report their start and end through
 * OnHttpSessionStateChanged, which keeps OpenSessionCount and forwards to the handler.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using DALRORO.Utility.SimpleHttpServer.Helpers;
using DALRORO.Utility.SimpleHttpServer.Common;
using DALRORO.Utility.Logging;

namespace DALRORO.Utility.SimpleHttpServer.Server
{
    internal class HttpServer : IHttpServer
    {
        static Logger s_logger = LogManager.Instance.CreateLogger("HttpServer", LogLevel.Warning);

        const int s_AcceptSocketWait = 1000;

        static string s_DefaultFriendlyName = "Server";
        IHttpServerHandler m_handler;
        int m_listenPort;
        TcpListener m_server;
        int m_OpenSessionCount = 0;
        bool m_IsRunning = false;
        string m_FriendlyName = s_DefaultFriendlyName;

        public HttpServer()
        { }
        
        public void Start(IHttpServerHandler handler, int listenPort)
        {
            // m_handler is set only from Start until Stop clears it, so starting again needs a
            // Stop first.
            if (m_handler != null)
                throw new Exception(this.FriendlyName + " started twice");

            // Wrapping keeps exceptions from the caller's callbacks out of the accept loop and the
            // session threads.
            m_handler = new HttpServerHandlerWrapper(handler);
            m_listenPort = listenPort;

            ThreadPoolHelper.StartThread(StartThreadEntry, null);
        }


        void StartThreadEntry(object o)
        {
            lock(this)
            {
                // Guards against a second start while the listener is up; this runs on a pool
                // thread, so the failure goes to the handler instead of being thrown.
                if (IsRunning)
                {
                    m_handler.OnHttpServerStart(false, this.FriendlyName + " already running");
                    return;
                }

                try
                {
                    m_server = new TcpListener(IPAddress.Any, m_listenPort);
                    m_server.Start();

                    // Set only after the listener started, so a failed start leaves IsRunning
                    // false and the accept loop below does not run.
                    IsRunning = true;
                    m_handler.OnHttpServerStart(true, this.FriendlyName + " started at port " + m_listenPort);
                }
                catch (Exception ex)
                {
                    s_logger.Exception(this.FriendlyName + " error: StartThreadEntry, TcpListener failed", ex);
                    string msg = string.Format("Failed to start {0} at port {1}: {2}", this.FriendlyName, m_listenPort, ex.Message);
                    m_handler.OnHttpServerStart(false, msg);
                }
            }


            while(IsRunning)
            {
                // Stop clears both without waiting for this loop, so each pass reads them once.
                TcpListener server = m_server;
                IHttpServerHandler handler = m_handler;
                if (server == null || handler == null)
                    break;

                try
                {
                    // Blocks until a client connects. Stopping the listener makes this throw, and
                    // the catches below absorb it before the loop checks IsRunning again.
                    Socket socket = server.AcceptSocket();
                    if (socket.Connected)
                    {
                        // The session runs on its own thread and is not stored here; it reports
                        // back only through the state callback.
                        new HttpSession(handler, socket, OnHttpSessionStateChanged);
                    }
                    else
                    {
                        // A socket that is already disconnected is dropped, and accepting pauses
                        // for s_AcceptSocketWait milliseconds.
                        Thread.Sleep(s_AcceptSocketWait);
                    }
                }
                catch (SocketException)
                {
                    s_logger.Trace(this.FriendlyName + " socket-exception");
                }
                catch (ThreadAbortException)
                {
                    s_logger.Trace(this.FriendlyName + " socket-listener thread aborted");
                    // socket-listener thread was told to stop
                }
                catch(Exception ex)
                {
                    // Errors raised after Stop cleared IsRunning are expected, so they are not
                    // reported.
                    if(IsRunning)
                    {
                        s_logger.Exception(this.FriendlyName + " error: StartThreadEntry, AcceptSocket failed, ex=" + ex.GetType().ToString(), ex);
                        handler.OnHttpServerError(this.FriendlyName + " failed to listen for clients: " + ex.Message);
                    }
                }
            }
        }

        void OnHttpSessionStateChanged(IHttpSession session, bool isRunning)
        {
            // Read once because Stop may null m_handler while sessions are still ending; the count
            // changes even when there is no handler.
            IHttpServerHandler handler = m_handler;

            if(isRunning)
            {
                // Sessions call this from their own threads, so the count is updated atomically.
                Interlocked.Increment(ref m_OpenSessionCount);

                if (handler != null)
                    handler.OnHttpSessionStart(session);
            }
            else
            {
                Interlocked.Decrement(ref m_OpenSessionCount);

                if (handler != null)
                    handler.OnHttpSessionStop(session);
            }
        }

        #region Public methods

        public int OpenSessionCount
        {
            get { return m_OpenSessionCount; }
        }

        public bool IsRunning
        {
            get { return m_IsRunning; }
            set { m_IsRunning = value; }
        }

        public int ListenPort
        {
            // Changing the port of a running server stops it on this thread and starts it again on
            // the new port; 0 leaves it stopped. The handler is taken before Stop clears it, and
            // the stop must be synchronous because Start throws while m_handler is still set. On a
            // stopped server the port is only stored.
            set
            {
                if (m_listenPort == value)
                    return;

                m_listenPort = value;

                if (IsRunning)
                {
                    IHttpServerHandler handler = m_handler;
                    this.Stop(false);

                    if (m_listenPort != 0)
                        this.Start(handler, m_listenPort);
                }
            }
            get
            {
                return m_listenPort;
            }
        }

        public string FriendlyName
        {
            get { return m_FriendlyName; }
            set { m_FriendlyName = value; }
        }

        public void Stop()
        {
            Stop(true);
        }

        /// <summary>
        /// True queues the stop on a pool thread and returns at once; false stops on the calling
        /// thread.
        /// </summary>
        public void Stop(bool async)
        {
            if (async)
            {
                ThreadPoolHelper.StartThread(StopThreadEntry, null);
            }
            else
            {
                StopThreadEntry(null);
            }
        }

        private void StopThreadEntry(object state)
        {
            lock(this)
            {
                // OnHttpServerStop is sent only for a running server, but the listener and the
                // handler are cleared in every case, which lets Start be called again.
                if (IsRunning)
                {
                    IsRunning = false;
                    m_handler.OnHttpServerStop(this.FriendlyName + " stopped");
                }

                if (m_server != null)
                {
                    try
                    {
                        m_server.Stop();
                    }
                    catch (Exception ex)
                    {
                        s_logger.Warning(this.FriendlyName + " error: StopThreadEntry failed: {0}", ex.Message);
                    }
                    m_server = null;
                }

                m_handler = null;
            }
        }

        #endregion Public methods
    }
}
