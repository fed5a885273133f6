/*
 * Sends GET and POST requests synchronously and returns the status code, response headers and body
 * bytes. Each public overload builds an HttpRequestMessage from the address text plus the url and
 * hands it to Send. Send applies RequestTimeout as a per-request cancellation, copies all headers
 * into a WebHeaderCollection and reads the whole body into memory. Failed connections and timeouts
 * both come back as WebException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using DALRORO.Utility.SimpleHttpServer.Common;

namespace DALRORO.Utility.SimpleHttpServer.Client
{
    /// <summary>
    /// Synchronous requests over the framework's HTTP client. Any status the server answers is
    /// returned; a request that gets no answer throws WebException.
    /// </summary>
    internal class HttpClient : IHttpClient
    {
        /// <summary>
        /// In milliseconds, as CancellationTokenSource takes it: 100000 ms is 100 seconds.
        /// </summary>
        const int s_defaultRequestTimeout = 100000;

        /// <summary>
        /// The inner client's own timeout is turned off, so only the cancellation token built from
        /// RequestTimeout ends a request.
        /// </summary>
        readonly System.Net.Http.HttpClient m_client = new System.Net.Http.HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public HttpClient()
        {
            RequestTimeout = s_defaultRequestTimeout;
        }

        public int RequestTimeout { get; set; }

        public HttpStatusCode Get(HttpAddress addr, string url)
        {
            WebHeaderCollection headers;
            byte[] content;
            return Get(addr, url, out headers, out content);
        }

        public HttpStatusCode Get(HttpAddress addr, string url, out WebHeaderCollection headers, out byte[] content)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, addr + url), out headers, out content);
        }

        public HttpStatusCode Post(HttpAddress addr, string url, byte[] requestContent)
        {
            WebHeaderCollection headers;
            byte[] content;
            return Post(addr, url, requestContent, out headers, out content);
        }

        public HttpStatusCode Post(HttpAddress addr, string url, byte[] requestContent, out WebHeaderCollection headers, out byte[] content)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, addr + url);
            request.Content = new ByteArrayContent(requestContent);
            return Send(request, out headers, out content);
        }

        HttpStatusCode Send(HttpRequestMessage request, out WebHeaderCollection headers, out byte[] content)
        {
            try
            {
                // The timer starts here and its token is also used to read the body below, so
                // RequestTimeout bounds the whole exchange, not just the wait for headers.
                using (CancellationTokenSource timeout = new CancellationTokenSource(RequestTimeout))
                using (HttpResponseMessage response = m_client.Send(request, timeout.Token))
                using (MemoryStream body = new MemoryStream())
                {
                    headers = new WebHeaderCollection();
                    foreach (var header in response.Headers)
                        headers.Add(header.Key, string.Join(",", header.Value));
                    // HttpResponseMessage keeps content headers such as Content-Type apart from
                    // the response headers, so both sets are copied.
                    foreach (var header in response.Content.Headers)
                        headers.Add(header.Key, string.Join(",", header.Value));

                    response.Content.ReadAsStream(timeout.Token).CopyTo(body);
                    content = body.ToArray();
                    return response.StatusCode;
                }
            }
            catch (HttpRequestException ex)
            {
                throw new WebException(ex.Message, ex);
            }
            catch (OperationCanceledException ex)
            {
                // A timeout surfaces as OperationCanceledException and is turned into
                // WebException, the same as a failed connection.
                throw new WebException(ex.Message, ex);
            }
            finally
            {
                // Disposing the request also disposes the ByteArrayContent a POST attached to it.
                request.Dispose();
            }
        }
    }
}
