/*
 * Formats a message for one zone and drops it unless its level reaches both the logger's own level
 * and the manager's FilterLevel. Surviving text gets the zone as a prefix and goes to
 * LogManager.Raise. Loggers come from LogManager.CreateLogger, which passes the manager in, and
 * every level method funnels into the private Log.
 */
using System;

namespace DALRORO.Utility.Logging
{
    /// <summary>
    /// Logs for one zone; each message reaches LogManager.LogEvent as "Zone:text".
    /// </summary>
    internal class Logger
    {
        private readonly LogManager m_manager;
        private readonly LogLevel m_level;

        public Logger(LogManager manager, string zone, LogLevel level)
        {
            m_manager = manager;
            Zone = zone;
            m_level = level;
        }

        public string Zone { get; private set; }

        public void Trace(string format, params object[] args)
        {
            Log(LogLevel.Trace, format, args);
        }

        public void Info(string format, params object[] args)
        {
            Log(LogLevel.Info, format, args);
        }

        public void Warning(string format, params object[] args)
        {
            Log(LogLevel.Warning, format, args);
        }

        public void Error(string format, params object[] args)
        {
            Log(LogLevel.Error, format, args);
        }

        public void Exception(string message, Exception exception)
        {
            // The exception goes through string.Format, so its ToString text, stack trace
            // included, follows the message.
            Log(LogLevel.Error, "{0}: {1}", message, exception);
        }

        private void Log(LogLevel level, string format, params object[] args)
        {
            // Both thresholds must be met. A Warning logger under FilterLevel Info lets Warning
            // and Error through, while an Info logger under FilterLevel Warning drops Info too.
            if (level < m_level || level < m_manager.FilterLevel)
                return;

            // A message without arguments is taken as it is, so braces in it need no escaping.
            string text = (args == null || args.Length == 0) ? format : string.Format(format, args);
            m_manager.Raise(level, Zone + ":" + text);
        }
    }
}
