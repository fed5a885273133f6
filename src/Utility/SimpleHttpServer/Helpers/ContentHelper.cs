/*
 * Escapes the five XML special characters, replacing '&' first so the ampersands of entities added
 * afterwards are not escaped again, e.g. "a<b" becomes "a&lt;b".
 */
using System;

namespace DALRORO.Utility.SimpleHttpServer.Helpers
{
    internal static class ContentHelper
    {
        public static string EscapeXml(string xml)
        {
            string result = xml;
            result = result.Replace("&", "&amp;");
            result = result.Replace("<", "&lt;");
            result = result.Replace(">", "&gt;");
            result = result.Replace("\"", "&quot;");
            result = result.Replace("'", "&apos;");

            return result;
        }
    }

}
