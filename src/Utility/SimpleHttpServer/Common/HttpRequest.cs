namespace DALRORO.Utility.SimpleHttpServer.Common
{
    /// <summary>
    /// A request as RequestParser reads it; a request without a body has an empty MessageBody.
    /// </summary>
    internal class HttpRequest : IHttpRequest
    {
        public HttpRequest()
        {
            Params = new UrlParams();
            MessageBody = new byte[0];
            HeadersImpl = new RequestHeaders();
        }

        public string Url { get; set; }
        public string Query { get; set; }
        public UrlParams Params { get; private set; }
        public byte[] MessageBody { get; set; }

        public RequestHeaders HeadersImpl { get; private set; }

        public IRequestHeaders Headers
        {
            get { return HeadersImpl; }
        }
    }
}
