/*
 * Forwards each server and session callback to the wrapped handler and logs any exception instead
 * of letting it escape. This way a failing handler cannot end HttpServer's accept loop or a
 * session thread.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using DALRORO.Utility.SimpleHttpServer.Common;
using DALRORO.Utility.Logging;

namespace DALRORO.Utility.SimpleHttpServer.Server
{
    /// <summary>
    /// Wrapper class for IHttpServerHandler that protects the callbacks for unhandled exceptions.
    /// </summary>
    internal class HttpServerHandlerWrapper : IHttpServerHandler
    {
        /// <summary>
        /// The caller's handler; each method here forwards its arguments to it unchanged.
        /// </summary>
        readonly IHttpServerHandler m_handler;

        public HttpServerHandlerWrapper(IHttpServerHandler handler)
        {
            m_handler = handler;
        }

        static Logger s_logger = LogManager.Instance.CreateLogger("HttpServerHandlerWrapper");

        public void OnHttpServerStart(bool ok, string message)
        {
            try
            {
                m_handler.OnHttpServerStart(ok, message);
            }
            catch(Exception ex)
            {
                s_logger.Exception("OnHttpServerStart", ex);
            }
        }

        public void OnHttpServerStop(string message)
        {
            try
            {
                m_handler.OnHttpServerStop(message);
            }
            catch (Exception ex)
            {
                s_logger.Exception("OnHttpServerStop", ex);
            }
        }

        public void OnHttpServerError(string message)
        {
            try
            {
                m_handler.OnHttpServerError(message);
            }
            catch (Exception ex)
            {
                s_logger.Exception("OnHttpServerError", ex);
            }
        }

        public void OnHttpSessionStart(IHttpSession session)
        {
            try
            {
                m_handler.OnHttpSessionStart(session);
            }
            catch (Exception ex)
            {
                s_logger.Exception("OnHttpSessionStart", ex);
            }
        }

        public void OnHttpSessionStop(IHttpSession session)
        {
            try
            {
                m_handler.OnHttpSessionStop(session);
            }
            catch (Exception ex)
            {
                s_logger.Exception("OnHttpSessionStop", ex);
            }
        }

        public void OnHttpSessionRequest(IHttpSession session, IHttpRequest request, IResponseHeaders headers)
        {
            try
            {
                // A ThreadAbortException is caught apart from other errors: the runtime raises it
                // again when that catch block ends, so it is not logged here and reaches
                // HttpSession, which ends its loop.
                m_handler.OnHttpSessionRequest(session, request, headers);
            }
            catch (ThreadAbortException)
            {
                // make sure it's propagated properly so threads can complete
            }
            catch (Exception ex)
            {
                s_logger.Exception("OnHttpServerRequest", ex);
            }
        }
    }
}
