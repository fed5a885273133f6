/*
 * Drives the profiler runtime the way instrumented code would, by calling Private.EnterMethod and
 * LeaveMethod with fixed handles, and checks the XML reports it writes. Snapshot makes a unique
 * file name, has the runtime write the report into ReportFolder, and parses the file. Calls reads
 * a method's total from the report's summary, and CalledBy reads the entry for one caller. The
 * constructor clears the counters, so each test counts only its own calls. Two tests start this
 * assembly as a separate process through Program.Main.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace DALRORO.Profiler.Tests
{
    /// <summary>
    /// Runs the runtime as an instrumented application does, with the handles of methods.txt. The
    /// runtime's state is static, so every test that touches it is in this one collection.
    /// </summary>
    [Collection("Runtime")]
    public class RuntimeTests
    {
        /// <summary>
        /// Every enter call must pass this value; any other value throws, as
        /// WrongMagicThrowsAndLeavesARowInProfilerLog shows.
        /// </summary>
        internal const int Magic = 970733422;
        /// <summary>
        /// Handles are indexes into Private.Methods; Methods[Outer] is Tests.Fixture.Outer.
        /// </summary>
        internal const int Outer = 0, Inner = 1, Recursive = 2, Event = 3, Hidden = 4, UnderHidden = 5;

        public RuntimeTests()
        {
            Private.InitRuntimeModule(typeof(RuntimeTests).Assembly);
            // Clearing here drops counts left over from earlier tests in the collection.
            Runtime.ClearProfileSnapshot();
        }

        internal static XElement Snapshot(bool clear)
        {
            string filename = Private.GenerateUniqueReportFilename();
            Runtime.TakeProfileSnapshot(filename, clear);
            // TakeProfileSnapshot takes a bare file name, so the path is built here to read the
            // file back.
            return XElement.Parse(File.ReadAllText(Path.Combine(Runtime.ReportFolder, filename)));
        }

        /// <summary>
        /// The method's calls in the report's summary, 0 where it is not listed.
        /// </summary>
        internal static int Calls(XElement report, int handle)
        {
            // SingleOrDefault gives 0 for an unlisted handle and throws if a handle is listed
            // twice.
            XElement total = report.Element("summary").Elements("total").SingleOrDefault(t => (int)t.Attribute("handle") == handle);
            return total == null ? 0 : (int)total.Attribute("calls");
        }

        static XElement CalledBy(XElement report, int handle, int caller)
        {
            // Single fails the test if the method or the caller entry is missing.
            XElement method = report.Element("calls").Elements("method").Single(m => (int)m.Attribute("handle") == handle);
            return method.Elements("called-by").Single(c => (int)c.Attribute("handle") == caller);
        }

        [Fact]
        public void StartUpRegistersTheListedNamesAndHiddenMethods()
        {
            Assert.Equal(6, Private.Methods.Count);
            Assert.Equal("Tests.Fixture.Outer", Private.Methods[Outer].Name);
            // A method with no parameters gets an empty string; otherwise the type names are
            // joined by commas.
            Assert.Equal("", Private.Methods[Outer].Parameters);
            Assert.Equal("Tests.Fixture.Inner", Private.Methods[Inner].Name);
            Assert.Equal("System.Int32,System.String", Private.Methods[Inner].Parameters);
            // Only Hidden carries the flag. UnderHidden is left out of the report only because it
            // is called beneath Hidden.
            Assert.Equal(new[] { Hidden }, Private.Methods.Where(m => m.HideAtRuntime).Select(m => m.Handle));
        }

        [Fact]
        public void CallsAreCountedPerCallerWithElapsedTime()
        {
            // The call tree is Outer > Inner (30 ms), Outer > Recursive > Recursive (30 ms), Outer
            // > Event, and Outer > Hidden > UnderHidden > Event.
            Private.EnterMethod(Magic, Outer);
            Private.EnterMethod(Magic, Inner);
            Thread.Sleep(30);
            Private.LeaveMethod();
            Private.EnterMethod(Magic, Recursive);
            Private.EnterMethod(Magic, Recursive);
            Thread.Sleep(30);
            Private.LeaveMethod();
            Private.LeaveMethod();
            Private.EnterLeaveMethod(Magic, Event);
            Private.EnterMethod(Magic, Hidden);
            Private.EnterMethod(Magic, UnderHidden);
            Private.EnterLeaveMethod(Magic, Event);
            Thread.Sleep(10);
            Private.LeaveMethod();
            Private.LeaveMethod();
            Private.LeaveMethod();

            XElement report = Snapshot(true);
            XElement inner = CalledBy(report, Inner, Outer);
            Assert.Equal(1, (int)inner.Attribute("calls"));
            // Time is in milliseconds. The lower bound of 25 for a 30 ms sleep leaves room for
            // timer granularity.
            Assert.InRange((int)inner.Attribute("totaltime"), 25, 5000);
            // The outer Recursive call includes the 30 ms spent in its nested call.
            Assert.InRange((int)CalledBy(report, Recursive, Outer).Attribute("totaltime"), 25, 5000);
            XElement recursion = CalledBy(report, Recursive, Recursive);
            Assert.Equal(1, (int)recursion.Attribute("calls"));
            // The nested recursive call is counted with 0 time, so its 30 ms is not counted a
            // second time.
            Assert.Equal(0, (int)recursion.Attribute("totaltime"));
            Assert.Equal(1, (int)CalledBy(report, Event, Outer).Attribute("calls"));
            // Event ran twice, but the call beneath Hidden is not counted, so the summary shows 1.
            Assert.Equal(1, Calls(report, Event));
            Assert.Equal(0, Calls(report, Hidden));
            Assert.Equal(0, Calls(report, UnderHidden));
            Assert.Equal(1, Calls(report, Outer));
        }

        [Fact]
        public void WrongMagicThrowsAndLeavesARowInProfilerLog()
        {
            Assert.Throws<RuntimeException>(() => Private.EnterMethod(12345, Outer));
            Assert.Throws<RuntimeException>(() => Private.EnterLeaveMethod(12345, Event));

            string log;
            // FileShare.ReadWrite lets the log be opened while the runtime still has it open for
            // writing.
            using (FileStream stream = new FileStream(Path.Combine(Runtime.ReportFolder, "profiler.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                log = new StreamReader(stream).ReadToEnd();
            // The wrong magic 12345 appears in the log as eight hex digits, 00003039.
            Assert.Contains("*ERROR: App:EnterMethod: mismatching magic=00003039 for handle=0", log);
            Assert.Contains("App:EnterLeaveMethod: mismatching magic=00003039 for handle=3", log);
        }

        [Fact]
        public void SnapshotWritesTheReportAndClearsOrKeepsTheCounters()
        {
            Private.EnterMethod(Magic, Outer);
            Private.EnterLeaveMethod(Magic, Event);
            Private.LeaveMethod();

            // A snapshot with clear set to false keeps the count, so the next snapshot still
            // reports 1 before it clears; the third snapshot then reports 0.
            Assert.Equal(1, Calls(Snapshot(false), Event));
            XElement cleared = Snapshot(true);
            Assert.Equal(1, Calls(cleared, Event));
            Assert.Equal("TakeProfileSnapshot", cleared.Element("header").Element("origin").Value);
            Assert.Equal(0, Calls(Snapshot(true), Event));
            // An empty file name is rejected with a RuntimeException.
            Assert.Throws<RuntimeException>(() => Runtime.TakeProfileSnapshot(""));
        }

        [Fact]
        public void ClearProfileSnapshotResetsTheCounters()
        {
            Private.EnterMethod(Magic, Outer);
            Private.EnterLeaveMethod(Magic, Event);
            Private.LeaveMethod();

            Runtime.ClearProfileSnapshot();
            Assert.Equal(0, Calls(Snapshot(false), Event));
        }

        [Fact]
        public void TakeSnapshotAtMainWritesAReportWithOriginMain()
        {
            // Recording the existing files lets the test pick out the one report this call adds.
            HashSet<string> before = new HashSet<string>(Directory.GetFiles(Runtime.ReportFolder));
            Private.TakeSnapshotAtMain();

            string report = Assert.Single(Directory.GetFiles(Runtime.ReportFolder, "*.eqlog").Where(f => !before.Contains(f)));
            Assert.Equal("Main", XElement.Parse(File.ReadAllText(report)).Element("header").Element("origin").Value);
        }

        [Fact]
        public void ReportFileNamesMadeInTheSameSecondStayUnique()
        {
            // Three names made back to back most likely fall in the same second, yet each must be
            // distinct.
            string[] names = { Private.GenerateUniqueReportFilename(), Private.GenerateUniqueReportFilename(), Private.GenerateUniqueReportFilename() };
            Assert.Equal(3, names.Distinct().Count());
            Assert.All(names, n => Assert.StartsWith("profile-DALRORO.Profiler.Tests-", n));
        }

        /// <summary>
        /// Runs this assembly as an application through Program.Main and gives its exit code.
        /// </summary>
        static int RunAsApplication(string arguments)
        {
            using (Process application = Process.Start("dotnet", "\"" + typeof(RuntimeTests).Assembly.Location + "\" " + arguments))
            {
                // Program sleeps 30 s after Shutdown, so if the runtime does not end the process,
                // this 20 s wait fails the test instead of returning 1.
                Assert.True(application.WaitForExit(20000));
                return application.ExitCode;
            }
        }

        [Fact]
        public void ShutdownEndsTheApplication()
        {
            Assert.Equal(0, RunAsApplication(""));
        }

        [Fact]
        public void FirstCallsFromSeveralThreadsWaitForStartUp()
        {
            // Program returns 2 if any of its four threads threw on its first call.
            Assert.Equal(0, RunAsApplication("first-calls"));
        }
    }
}
