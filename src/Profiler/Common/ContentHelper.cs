using System;
namespace DALRORO.Profiler.Common
{
	public class ContentHelper
	{
        #region Static methods

        /// <summary>
        /// Escapes the characters that are special in XML, so the string can be embedded in XML content
        /// </summary>
        /// <param name="xml">Text to escape</param>
        /// <returns>Escaped text</returns>
        public static string EscapeXml(string xml)
        {
            string s = xml;
            // The ampersand must be replaced first, otherwise the entities added by the later
            // replacements would be escaped a second time.
            s = s.Replace("&", "&amp;");
            s = s.Replace("<", "&lt;");
            s = s.Replace(">", "&gt;");
            s = s.Replace("\"", "&quot;");
            s = s.Replace("'", "&apos;");
            return s;
        }
        #endregion
    }
}
