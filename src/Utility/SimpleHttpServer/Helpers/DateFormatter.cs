using System;
using System.Globalization;

namespace DALRORO.Utility.SimpleHttpServer.Helpers
{
    internal static class DateFormatter
    {
        public static string FormatRFC1123Date(DateTime t)
        {
            string date = t.ToString("r", CultureInfo.InvariantCulture);
            return date;
        }
    }
}
