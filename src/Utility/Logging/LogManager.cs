using System;

namespace DALRORO.Utility.Logging
{
    /// <summary>
    /// Lazy singleton that creates the loggers and raises LogEvent for every message that passes
    /// both the logger's level and FilterLevel.
    /// </summary>
    internal class LogManager
    {
        private class Nested
        {
            internal static readonly LogManager Instance;
            static Nested()
            {
                Instance = new LogManager();
            }
        }

        private LogManager() {}

        public static LogManager Instance
        {
            get
            {
                return Nested.Instance;
            }
        }

        /// <summary>
        /// Set while this thread is inside LogEvent, so a handler that logs again is not called
        /// again.
        /// </summary>
        [ThreadStatic]
        private static bool s_IsRaising;

        public event LogEventHandler LogEvent;

        public LogLevel FilterLevel = LogLevel.Trace;

        public Logger CreateLogger(string zone)
        {
            return CreateLogger(zone, LogLevel.Trace);
        }

        public Logger CreateLogger(string zone, LogLevel level)
        {
            return new Logger(this, zone, level);
        }

        internal void Raise(LogLevel level, string message)
        {
            LogEventHandler handler = LogEvent;
            if (handler == null || s_IsRaising)
                return;

            s_IsRaising = true;
            try
            {
                handler(level, message);
            }
            finally
            {
                s_IsRaising = false;
            }
        }
    }
}
