/*
 * Server started with a two-way handler that pushes content to urls. StartPush prepares a url, and
 * PushTimeout is settable.
 */
using DALRORO.Utility.SimpleHttpServer.Server;
using DALRORO.Utility.SimpleHttpServer.Helpers;

namespace DALRORO.Utility.SimpleHttpServer.TwoWayServer
{
    interface ITwoWayServer : IHttpServer
    {
        void Start(IHttpTwoWayServerHandler handler, int listenPort);

        int PushTimeout { get; set; }

        void StartPush(string url);

        void Push(string url, string contentType, byte[] content);
		void Push(string url, string contentType, byte[] content, PushCompletedHandler completed, object context);

    }
}
