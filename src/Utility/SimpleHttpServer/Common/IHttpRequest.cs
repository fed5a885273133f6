/*
 * Read-only view of a request: url, parameters, body bytes and headers.
 */
namespace DALRORO.Utility.SimpleHttpServer.Common
{
	interface IHttpRequest
	{
		string Url { get; }
		UrlParams Params { get; }
		byte[] MessageBody { get; }

		IRequestHeaders Headers { get; }
	}
}
