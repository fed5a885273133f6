/*
 * Holds one piece of content for a url, its type and bytes, together with a completion handler and
 * a context object that stay writable after construction.
 */
namespace DALRORO.Utility.SimpleHttpServer.Helpers
{
    internal class PushedContent
    {
        /// <summary>
        /// A null handler for callers that want no completion notification.
        /// </summary>
        static public PushCompletedHandler EmptyCompletedHandler = null;

        public readonly string Url;
        public readonly string ContentType;
        public readonly byte[] Content;
        public PushCompletedHandler Completed;
        public object Context;

        public PushedContent(string url, string contentType, byte[] content, PushCompletedHandler completed, object context)
        {
            Url = url;
            ContentType = contentType;
            Content = content;
            Completed = completed;
            Context = context;
        }
    }
}
