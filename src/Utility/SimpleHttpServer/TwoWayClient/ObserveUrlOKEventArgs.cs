/*
 * Event data for a completed url request: its status, response headers and body bytes.
 */
using System.Net;

namespace DALRORO.Utility.SimpleHttpServer.TwoWayClient
{
	class ObserveUrlOKEventArgs : ObserveUrlEventArgs
	{
		public ObserveUrlOKEventArgs(string url, HttpStatusCode status, WebHeaderCollection headers, byte[] content) : base(url)
		{
			this.Status = status;
			this.Headers = headers;
			this.Content = content;			
		}

		/// <summary>
		/// Status is stored as given, so it can hold any HTTP status code, not only OK.
		/// </summary>
		public HttpStatusCode Status { get; private set; }
		public WebHeaderCollection Headers { get; private set; }		
		public byte[] Content { get; private set; }
	}
}
