/*
 * Formats dates for HTTP headers with the RFC 1123 "r" pattern and invariant-culture day and month
 * names.
 */
using System;
using System.Globalization;

namespace DALRORO.Utility.SimpleHttpServer.Helpers
{
    internal static class DateFormatter
    {
        public static string FormatRFC1123Date(DateTime t)
        {
            return t.ToString("r", CultureInfo.InvariantCulture);
        }
    }
}
