/*
 * Collects the headers of one response, which HttpSession.FormatResponseHeaders writes out with
 * cookies as Set-Cookie lines. A new instance already carries a Server name, a plain-text UTF-8
 * Content-Type and a Last-Modified time, so a handler only sets what differs. SendResponse always
 * overwrites Content-Length.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DALRORO.Utility.SimpleHttpServer.Helpers;

namespace DALRORO.Utility.SimpleHttpServer.Common
{
    internal class ResponseHeaders : HttpHeaders, IResponseHeaders
    {
        public ResponseHeaders()
        {
            Server = "DALRORO SimpleHttpServer";
            // SendResponse never sets Content-Type itself, so a handler sending anything other
            // than plain text must replace this.
            ContentType = "text/plain; charset=\"utf-8\"";
            // Set at construction, so it records when the headers object was created, not when the
            // response is sent.
            LastModified = DateFormatter.FormatRFC1123Date(DateTime.Now);
        }

        public string AcceptRanges
        {
            get { return GetHeaderValue("Accept-Ranges"); }
            set { SetHeaderValue("Accept-Ranges", value); }
        }

        public string Age
        {
            get { return GetHeaderValue("Age"); }
            set { SetHeaderValue("Age", value); }
        }

        public string Allow
        {
            get { return GetHeaderValue("Allow"); }
            set { SetHeaderValue("Allow", value); }
        }

        public string CacheControl
        {
            get { return GetHeaderValue("Cache-Control"); }
            set { SetHeaderValue("Cache-Control", value); }
        }

        public string ContentEncoding
        {
            get { return GetHeaderValue("Content-Encoding"); }
            set { SetHeaderValue("Content-Encoding", value); }
        }

        public string ContentLanguage
        {
            get { return GetHeaderValue("Content-Language"); }
            set { SetHeaderValue("Content-Language", value); }
        }

        public string ContentLength
        {
            get { return GetHeaderValue("Content-Length"); }
            set { SetHeaderValue("Content-Length", value); }
        }

        public string ContentLocation
        {
            get { return GetHeaderValue("Content-Location"); }
            set { SetHeaderValue("Content-Location", value); }
        }

        public string ContentDisposition
        {
            get { return GetHeaderValue("Content-Disposition"); }
            set { SetHeaderValue("Content-Disposition", value); }
        }

        public string ContentMD5
        {
            get { return GetHeaderValue("Content-MD5"); }
            set { SetHeaderValue("Content-MD5", value); }
        }

        public string ContentRange
        {
            get { return GetHeaderValue("Content-Range"); }
            set { SetHeaderValue("Content-Range", value); }
        }

        public string ContentType
        {
            get { return GetHeaderValue("Content-Type"); }
            set { SetHeaderValue("Content-Type", value); }
        }

        public string Date
        {
            get { return GetHeaderValue("Date"); }
            set { SetHeaderValue("Date", value); }
        }

        public string ETag
        {
            get { return GetHeaderValue("ETag"); }
            set { SetHeaderValue("ETag", value); }
        }

        public string Expires
        {
            get { return GetHeaderValue("Expires"); }
            set { SetHeaderValue("Expires", value); }
        }

        public string LastModified
        {
            get { return GetHeaderValue("Last-Modified"); }
            set { SetHeaderValue("Last-Modified", value); }
        }

        public string Location
        {
            get { return GetHeaderValue("Location"); }
            set { SetHeaderValue("Location", value); }
        }

        public string Server
        {
            get { return GetHeaderValue("Server"); }
            set { SetHeaderValue("Server", value); }
        }

        /// <summary>
        /// Each call adds one raw cookie value with no parsing or deduplication; null entries are
        /// left out when the headers are written.
        /// </summary>
        public void SetCookie(string cookie)
        {
            m_cookies.Add(cookie);
        }

        /// <summary>
        /// Appends the whole list in order; HttpSession uses this to add the request's cookies to
        /// the response.
        /// </summary>
        public void SetCookie(IList<string> cookies)
        {
            m_cookies.AddRange(cookies);
        }
    }
}
