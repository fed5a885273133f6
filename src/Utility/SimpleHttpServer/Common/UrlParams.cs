/*
 * Query parameters by name, filled by RequestParser with unescaped values; key lookup is
 * case-sensitive.
 */
using System.Collections.Generic;

namespace DALRORO.Utility.SimpleHttpServer.Common
{
    internal class UrlParams : Dictionary<string, string>
    {
        public UrlParams()
        { }
    }
}
