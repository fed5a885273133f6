/*
 * Response headers as a name-to-value dictionary with settable properties for common headers and a
 * cookie list. Every property is a string, so a length, for example, is set as text such as
 * "1024".
 */
using System.Collections.Generic;

namespace DALRORO.Utility.SimpleHttpServer.Common
{
	interface IResponseHeaders : IDictionary<string, string>
	{
		// Response Values:
		string AcceptRanges { get; set; }
		string Age { get; set; }
		string Allow { get; set; }
		string CacheControl { get; set; }
		string ContentEncoding { get; set; }
		string ContentLanguage { get; set; }
		string ContentLength { get; set; }
		string ContentLocation { get; set; }
		string ContentDisposition { get; set; }
		string ContentMD5 { get; set; }
		string ContentRange { get; set; }
		string ContentType { get; set; }
		string Date { get; set; }
		string ETag { get; set; }
		string Expires { get; set; }
		string LastModified { get; set; }
		string Location { get; set; }
		string Server { get; set; }

		// Cookies
		
		void SetCookie(string cookie);
		/// <summary>
		/// Cookies can be added one at a time or as a list, and the Cookies getter reads them back.
		/// </summary>
		void SetCookie(IList<string> cookies);
		IList<string> Cookies { get; }

	}
}
