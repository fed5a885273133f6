/*
 * Declares the callbacks a server invokes: start result, stop and error messages, session start
 * and stop, and each request together with the headers for its response.
 */
using DALRORO.Utility.SimpleHttpServer.Common;

namespace DALRORO.Utility.SimpleHttpServer.Server
{
	interface IHttpServerHandler
	{
		void OnHttpServerStart(bool ok, string message);
		void OnHttpServerStop(string message);
		void OnHttpServerError(string message);

		void OnHttpSessionStart(IHttpSession session);
		void OnHttpSessionStop(IHttpSession session);
		void OnHttpSessionRequest(IHttpSession session, IHttpRequest request, IResponseHeaders headers);
	}

}
