/*
 * Checks that a Logger passes only messages that reach both its own level and the manager's
 * FilterLevel. It also checks that the zone is prefixed, that formatting happens only when
 * arguments are given, and that a handler logging from inside LogEvent is not called again. The
 * shared LogManager is restored afterwards. The Runtime collection keeps xUnit from running this
 * in parallel with the other tests in that collection.
 */
using System.Collections.Generic;
using DALRORO.Utility.Logging;
using Xunit;

namespace DALRORO.Profiler.Tests
{
    [Collection("Runtime")]
    public class LoggingTests
    {
        [Fact]
        public void LoggerFiltersByLevelAndPrefixesItsZone()
        {
            Logger log = LogManager.Instance.CreateLogger("Zone1", LogLevel.Info);
            List<string> rows = new List<string>();
            LogEventHandler handler = (level, message) =>
            {
                // The manager is shared, so messages from other zones are ignored.
                if (!message.StartsWith("Zone1:"))
                    return;
                rows.Add(level + " " + message);
                // Logged from inside the event: must not come back here.
                log.Error("again");
            };

            LogLevel filter = LogManager.Instance.FilterLevel;
            LogManager.Instance.LogEvent += handler;
            try
            {
                // Logger level Info with filter Warning: Trace and Info are dropped, while Warning
                // and Error pass.
                LogManager.Instance.FilterLevel = LogLevel.Warning;
                log.Trace("t");
                log.Info("i");
                log.Warning("w {0}", 1);
                // No arguments are given, so {x} stays as text instead of failing in
                // string.Format.
                log.Error("e {x}");
            }
            finally
            {
                LogManager.Instance.LogEvent -= handler;
                LogManager.Instance.FilterLevel = filter;
            }

            // The handler's own "again" message is absent because Raise skips handlers while one
            // is already running on this thread.
            Assert.Equal(new[] { "Warning Zone1:w 1", "Error Zone1:e {x}" }, rows);
        }
    }
}
