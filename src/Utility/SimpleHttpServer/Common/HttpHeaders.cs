/*
 * A dictionary of header values whose name lookup ignores case, so Content-Type and content-type
 * reach the same entry, plus a separate list of cookie strings. Reading an absent header gives an
 * empty string instead of throwing. Setting a header overwrites any earlier value.
 */
using System;
using System.Collections.Generic;

namespace DALRORO.Utility.SimpleHttpServer.Common
{
    /// <summary>
    /// Header names compared without case; an absent header reads as "".
    /// </summary>
    internal class HttpHeaders : Dictionary<string, string>
    {
        protected List<string> m_cookies = new List<string>();

        public HttpHeaders()
            : base(StringComparer.OrdinalIgnoreCase)
        { }

        public IList<string> Cookies
        {
            get { return m_cookies; }
        }

        public string GetHeaderValue(string name)
        {
            string value;
            return TryGetValue(name, out value) ? value : "";
        }

        public void SetHeaderValue(string name, string value)
        {
            this[name] = value;
        }
    }
}
