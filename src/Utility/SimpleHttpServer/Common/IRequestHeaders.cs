/*
 * Request headers as a name-to-value dictionary plus getters for common headers and a cookie list.
 * Every value is a raw string, so a caller must parse ContentLength and Date itself.
 */
using System.Collections.Generic;

namespace DALRORO.Utility.SimpleHttpServer.Common
{
	interface IRequestHeaders : IDictionary<string, string>
	{
		string Accept { get; }
		string AcceptCharset { get; }
		string AcceptEncoding { get; }
		string AcceptLanguage { get; }
		string AcceptRanges { get; }
		string Authorization { get; }
		string CacheControl { get; }
		string Connection { get;  }
		string ContentLength { get; }
		string Date { get; }
		string Host { get; }
		string IfModifiedSince { get; }
		string IfNoneMatch { get; }
		string UserAgent { get; }
		IList<string> Cookies { get; }
	}
}
