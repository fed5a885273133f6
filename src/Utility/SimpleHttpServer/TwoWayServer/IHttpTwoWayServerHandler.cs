/*
 * Server handler that can also push content to a url, with an optional completion callback and
 * context.
 */
using DALRORO.Utility.SimpleHttpServer.Server;
using DALRORO.Utility.SimpleHttpServer.Helpers;

namespace DALRORO.Utility.SimpleHttpServer.TwoWayServer
{
    interface IHttpTwoWayServerHandler : IHttpServerHandler
    {
        void Push(string url, string contentType, byte[] content);
        void Push(string url, string contentType, byte[] content, PushCompletedHandler completed, object context);
    }
}
