/*
 * Declares a blocking HTTP client with a settable timeout. GET and POST take an address and a url
 * and return the status. Other overloads also return headers and body through out parameters.
 */
using DALRORO.Utility.SimpleHttpServer.Common;
using System.Net;

namespace DALRORO.Utility.SimpleHttpServer.Client
{
	interface IHttpClient
	{
	int RequestTimeout { get; set; }

	HttpStatusCode Get(HttpAddress addr, string url);
	HttpStatusCode Get(HttpAddress addr, string url, out WebHeaderCollection headers, out byte[] content);
	HttpStatusCode Post(HttpAddress addr, string url, byte[] requestContent);
	HttpStatusCode Post(HttpAddress addr, string url, byte[] requestContent, out WebHeaderCollection headers, out byte[] content);
	}
}
