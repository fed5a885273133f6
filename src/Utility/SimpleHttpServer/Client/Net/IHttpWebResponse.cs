/*
 * Abstracts a disposable web response that exposes its status, headers, content length and body
 * stream.
 */
using System;
using System.IO;
using System.Net;

namespace DALRORO.Utility.SimpleHttpServer.Client.Net
{
	interface IHttpWebResponse : IDisposable
	{
		Stream GetResponseStream();
		long ContentLength { get; set; }
		HttpStatusCode StatusCode { get; }
		WebHeaderCollection Headers { get; }
	}
}
