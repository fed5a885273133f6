/*
 * Holds the headers of one parsed request. AddHttpHeaderLine splits each raw line and stores it
 * through the base class, keeping Cookie lines in a separate list, and the named properties read
 * or write the standard header names. ConnectionClose is what HttpSession checks to end its
 * keep-alive loop.
 */
using System;
using System.Text;

namespace DALRORO.Utility.SimpleHttpServer.Common
{
    // http://en.wikipedia.org/wiki/List_of_HTTP_header_fields

    internal class RequestHeaders : HttpHeaders, IRequestHeaders
    {
        public RequestHeaders()
        { }

        public string Accept
        {
            get { return GetHeaderValue("Accept"); }
            set { SetHeaderValue("Accept", value); }
        }

        public string AcceptCharset
        {
            get { return GetHeaderValue("Accept-Charset"); }
            set { SetHeaderValue("Accept-Charset", value); }
        }

        public string AcceptEncoding
        {
            get { return GetHeaderValue("Accept-Encoding"); }
            set { SetHeaderValue("Accept-Encoding", value); }
        }

        public string AcceptLanguage
        {
            get { return GetHeaderValue("Accept-Language"); }
            set { SetHeaderValue("Accept-Language", value); }
        }

        public string AcceptRanges
        {
            get { return GetHeaderValue("Accept-Ranges"); }
            set { SetHeaderValue("Accept-Ranges", value); }
        }

        public string Authorization
        {
            get { return GetHeaderValue("Authorization"); }
            set { SetHeaderValue("Authorization", value); }
        }

        public string CacheControl
        {
            get { return GetHeaderValue("Cache-Control"); }
            set { SetHeaderValue("Cache-Control", value); }
        }

        public string Connection
        {
            get { return GetHeaderValue("Connection"); }
            set { SetHeaderValue("Connection", value); }
        }

        public string ContentLength
        {
            get { return GetHeaderValue("Content-Length"); }
            set { SetHeaderValue("Content-Length", value); }
        }

        public string Date
        {
            get { return GetHeaderValue("Date"); }
            set { SetHeaderValue("Date", value); }
        }

        public string Host
        {
            get { return GetHeaderValue("Host"); }
            set { SetHeaderValue("Host", value); }
        }

        public string IfModifiedSince
        {
            get { return GetHeaderValue("If-Modified-Since"); }
            set { SetHeaderValue("If-Modified-Since", value); }
        }

        public string IfNoneMatch
        {
            get { return GetHeaderValue("If-None-Match"); }
            set { SetHeaderValue("If-None-Match", value); }
        }

        public string UserAgent
        {
            get { return GetHeaderValue("User-Agent"); }
            set { SetHeaderValue("User-Agent", value); }
        }

        /// <summary>
        /// Splits at the first colon and trims both sides, e.g. "Host: srv:8080" gives key "Host"
        /// and value "srv:8080". A line without a colon is dropped. Cookie lines, matched in any
        /// case, go to the cookie list instead of the headers, so several Cookie lines are all
        /// kept.
        /// </summary>
        public void AddHttpHeaderLine(string line)
        {
            int i = line.IndexOf(':');
            if (i < 0)
                return;

            string key = line.Substring(0, i).Trim();
            string value = line.Substring(i + 1).Trim();

            if (key.ToLower() == "cookie")
            {
                m_cookies.Add(value);
                return;
            }

            SetHeaderValue(key, value);
        }

        public bool ConnectionClose
        {
            // Compares without regard to case, so "Close" and "close" both end the session; any
            // other value, such as keep-alive, does not.
            get { return Connection.ToLower() == "close"; }
        }
    }
}
