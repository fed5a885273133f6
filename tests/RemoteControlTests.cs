/*
 * Stands in for the profiler's viewer so the runtime's remote control can be checked end to end. A
 * TwoWayServer listens on the runtime's configured control port. Commands go to the runtime as XML
 * pushed on the /observe-profiler channel. A RecordingHandler collects every body the runtime
 * posts back, and WaitForPost searches those bodies for a log message or a report. The class
 * shares the "Runtime" collection with RuntimeTests because both drive the same static runtime.
 */
using System;
using System.Text;
using System.Xml.Linq;
using DALRORO.Utility.Logging;
using DALRORO.Utility.SimpleHttpServer.TwoWayServer;
using Xunit;

namespace DALRORO.Profiler.Tests
{
    /// <summary>
    /// A TwoWayServer on ServerControlPort stands where the profiler's viewer is.
    /// </summary>
    [Collection("Runtime")]
    public class RemoteControlTests
    {
        /// <summary>
        /// Reusing RuntimeTests' handles makes both classes address the same methods registered at
        /// start-up.
        /// </summary>
        const int Magic = RuntimeTests.Magic, Outer = RuntimeTests.Outer, Event = RuntimeTests.Event;

        public RemoteControlTests()
        {
            Private.InitRuntimeModule(typeof(RemoteControlTests).Assembly);
        }

        /// <summary>
        /// The first body posted within the time that matches, or null.
        /// </summary>
        static string WaitForPost(RecordingHandler viewer, Func<string, bool> match, int timeout)
        {
            // The deadline is fixed once, so the whole search stays within timeout however many
            // bodies are read; each TryTake gets only the time left.
            DateTime deadline = DateTime.Now.AddMilliseconds(timeout);
            string body;
            // Clamping at 0 turns a passed deadline into one last non-waiting try instead of a
            // negative timeout. Bodies that do not match are taken and dropped, so a later search
            // never sees them.
            while (viewer.Bodies.TryTake(out body, Math.Max(0, (int)(deadline - DateTime.Now).TotalMilliseconds)))
            {
                if (match(body))
                    return body;
            }
            return null;
        }

        static XElement RemoteReport(RecordingHandler viewer)
        {
            // A remote snapshot is told apart from log messages by its origin text.
            string report = WaitForPost(viewer, b => b.Contains("<origin>DALRORO Profiler remote</origin>"), 20000);
            Assert.NotNull(report);
            return XElement.Parse(report);
        }

        static void Push(TwoWayServer server, string command)
        {
            server.Push("/observe-profiler", "text/xml", Encoding.UTF8.GetBytes(command));
        }

        [Fact]
        public void CommandsComeInAndMessagesAndReportsGoOut()
        {
            RecordingHandler viewer = new RecordingHandler();
            TwoWayServer server = new TwoWayServer();
            server.StartPush("/observe-profiler");
            server.Start(viewer, Runtime.Config.ServerControlPort);
            LogLevel filter = LogManager.Instance.FilterLevel;
            LogManager.Instance.FilterLevel = LogLevel.Warning;
            try
            {
                Assert.True(viewer.Started.WaitOne(5000));
                // The start-up message is matched exactly, with the quotes escaped as the runtime
                // posts them.
                Assert.NotNull(WaitForPost(viewer, b => b == "<message type='info'>App:Profiled application &apos;DALRORO.Profiler.Tests&apos; started</message>", 20000));

                Private.EnterMethod(Magic, Outer);
                Private.EnterLeaveMethod(Magic, Event);
                Private.LeaveMethod();

                // An unknown command changes nothing; the warning about it shows that the runtime polls.
                string unknown = null;
                // Each command is pushed again up to 40 times, about 20 s at 500 ms each, because
                // the runtime picks commands up only when it polls.
                for (int i = 0; i < 40 && unknown == null; i++)
                {
                    Push(server, "<hello/>");
                    unknown = WaitForPost(viewer, b => b.Contains("Unknown remote command: &apos;&lt;hello/&gt;&apos;"), 500);
                }
                Assert.NotNull(unknown);

                Push(server, "<takesnapshot/>");
                XElement report = RemoteReport(viewer);
                // Only the single Event call made above is counted.
                Assert.Equal(1, RuntimeTests.Calls(report, Event));

                Private.EnterMethod(Magic, Outer);
                Private.EnterLeaveMethod(Magic, Event);
                Private.LeaveMethod();
                // The second Event call is counted and then cleared, so the snapshot that follows
                // reports 0 calls.
                Push(server, "<clearcounters/>");
                Push(server, "<takesnapshot/>");
                Assert.Equal(0, RuntimeTests.Calls(RemoteReport(viewer), Event));
            }
            finally
            {
                // Restoring the saved filter level keeps the change from reaching other tests in
                // the collection.
                LogManager.Instance.FilterLevel = filter;
                server.Stop(false);
            }

            // Stopping and starting flips IsControlServerRunning both ways and leaves the server
            // running for later tests.
            Runtime.StopControlServer();
            Assert.False(Runtime.IsControlServerRunning);
            Runtime.StartControlServer();
            Assert.True(Runtime.IsControlServerRunning);
        }
    }
}
