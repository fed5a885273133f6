/*
 * Abstracts a web request with settable length, method and timeout, a body stream and a response
 * getter.
 */
using System.IO;

namespace DALRORO.Utility.SimpleHttpServer.Client.Net
{
	interface IHttpWebRequest
	{
		long ContentLength { get; set; }
		string Method { get; set; }
		int Timeout { get; set; }

		Stream GetRequestStream();
		IHttpWebResponse GetResponse();
	}
}
