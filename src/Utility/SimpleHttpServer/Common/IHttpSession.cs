/*
 * Declares a session-state delegate and a session that reports whether it is connected. The
 * session sends a response given a status, a status and a message, or a status, headers and body,
 * and each send returns a bool.
 */
using System.Net;

namespace DALRORO.Utility.SimpleHttpServer.Common
{
	delegate void HttpSessionStateChanged(IHttpSession session, bool isRunning);
	
	interface IHttpSession
	{
		bool SendResponse(HttpStatusCode status);
		bool SendResponse(HttpStatusCode status, string message);
		bool SendResponse(HttpStatusCode status, IResponseHeaders headers, byte[] content);

		bool IsConnected { get; }
	}
}
