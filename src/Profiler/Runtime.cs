/*
 * Static entry point that the profiled program calls to run a remote control server, clear or
 * snapshot per-method timing data, and shut itself down. Most public members first pass their
 * caller's assembly to Private.InitRuntimeModule, and then do nothing when no methods are
 * registered. A snapshot locks the Methods list and every MethodInfo in it, and builds an XML
 * report in memory. It writes the report to ReportFolder through a temporary file and hands the
 * same text to RemoteControl. Before unlocking, it shifts the current call stack's ticks by the
 * time the snapshot took. Shutdown sets IsShuttingDown, so later snapshots are ignored, and then
 * tries progressively harsher ways to end the process.
 */
using DALRORO.Profiler.RemoteControl;
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace DALRORO.Profiler
{
    public static class Runtime
    {
        /// <summary>
        /// Created once when the type initialises. RuntimeLogger also posts every log message
        /// through it, so it is shared by logging and snapshots.
        /// </summary>
        internal static readonly IRemoteControl RemoteControl = RemoteControlPolicy.CreateRemoteControl();
        /// <summary>
        /// Set only by Shutdown and never reset. TakeProfileSnapshot checks it first and returns
        /// without writing anything.
        /// </summary>
        internal static bool IsShuttingDown = false;

        public static DALRORO.Profiler.Config.IAppConfig Config
        {
            get {
                return RuntimeConfig.Instance;
            }
        }

        public static string ReportFolder
        {
            get
            {
                // Checked on every read, so the report and log folder is the Windows CE folder on
                // that platform and the full-framework folder everywhere else.
                bool isCF = Environment.OSVersion.Platform == PlatformID.WinCE;
                return isCF ? RuntimeConfig.Instance.ReportFolderNetCF : RuntimeConfig.Instance.ReportFolderNetFull;
            }
        }

        public static bool IsProfiled
        {
            get
            {
                // An empty Methods list means the program was not instrumented. The control server
                // and snapshot calls then become no-ops.
                return Private.Methods.Count > 0;
            }
        }

        public static void StartControlServer()
        {
            // GetCallingAssembly is read here, inside the public method, so it reports the
            // assembly of the code that called this method.
            Private.InitRuntimeModule(Assembly.GetCallingAssembly());

            // Start and Stop are guarded by IsRunning, so repeated calls do nothing.
            if (IsProfiled && !RemoteControl.IsRunning)
                RemoteControl.Start();
        }

        public static void StopControlServer()
        {
            Private.InitRuntimeModule(Assembly.GetCallingAssembly());

            if (IsProfiled && RemoteControl.IsRunning)
                RemoteControl.Stop();
        }

        public static bool IsControlServerRunning
        {
            get {
                Private.InitRuntimeModule(Assembly.GetCallingAssembly());
                return RemoteControl.IsRunning;
            }
        }

        public static void ClearProfileSnapshot()
        {
            try {
                RuntimeLogger.Log.Info("ClearProfileSnapshot begin");
                Private.InitRuntimeModule(Assembly.GetCallingAssembly());
                if (!IsProfiled) {
                    RuntimeLogger.Log.Info("ClearProfileSnapshot: not profiled, done");
                    return;
                }

                // Takes the same lock as TakeProfileSnapshot, so a clear cannot interleave with a
                // report that is being written.
                lock (Private.Methods) {
                    foreach (MethodInfo mi in Private.Methods)
                        mi.ClearProfileStatus();
                }

            } catch (Exception ex) {
                RuntimeLogger.Log.Exception("ClearProfileSnapshot failed", ex);
                // The finally block logs "done" on every path, including the early not-profiled
                // return and this rethrow.
                throw new RuntimeException("ClearProfileSnapshot failed", ex);
            } finally {
                RuntimeLogger.Log.Info("ClearProfileSnapshot: done");
            }
        }

        public static void TakeProfileSnapshot()
        {
            // The parameterless form clears the timing data after reporting it.
            Private.InitRuntimeModule(Assembly.GetCallingAssembly());
            TakeProfileSnapshot(true);
        }

        public static void TakeProfileSnapshot(bool clear)
        {
            Private.InitRuntimeModule(Assembly.GetCallingAssembly());
            // A name is generated for each call, so repeated snapshots do not collide on File.Move
            // below.
            string filename = Private.GenerateUniqueReportFilename();
            TakeProfileSnapshot(filename, clear);
        }

        public static void TakeProfileSnapshot(string filename)
        {
            Private.InitRuntimeModule(Assembly.GetCallingAssembly());
            TakeProfileSnapshot(filename, true);
        }

        public static void TakeProfileSnapshot(string filename, bool clear)
        {
            Private.InitRuntimeModule(Assembly.GetCallingAssembly());
            TakeProfileSnapshot(filename, clear, "TakeProfileSnapshot", null);
        }

        /// <summary>
        /// All public overloads end here. origin is written into the report header.
        /// onSnapshotCompleted goes to RemoteControl.PostSnapshot together with
        /// OnPostSnapshotCompleted, which takes it as its last argument.
        /// </summary>
        internal static void TakeProfileSnapshot(string filename, bool clear, string origin, SnapshotCompletedHandler onSnapshotCompleted)
        {
            // Snapshot each method and write a report
            RuntimeLogger.Log.Info("TakeProfileSnapshot begin: clear={0} origin={1} filename={2}", clear, origin, filename ?? "(null)");

            // The checks run in this order, so a null filename while shutting down or unprofiled
            // returns quietly instead of throwing.
            if (IsShuttingDown) {
                RuntimeLogger.Log.Info("TakeProfileSnapshot ignored; app is shutting down");
                return;
            }
            if (!IsProfiled) {
                RuntimeLogger.Log.Info("TakeProfileSnapshot done: application not profiled");
                return;
            }
            if (String.IsNullOrEmpty(filename)) {
                throw new RuntimeException("TakeProfileSnapshot called with empty filename");
            }

            lock (Private.Methods) {
                // Start tick, used in the finally block to measure how long the snapshot held
                // everything locked.
                int tick0 = DALRORO.Profiler.Common.HiResTimer.TickCount;

                try {
                    // Lock Methods from being changed, and each method
                    foreach (MethodInfo mi in Private.Methods) {
                        // Every method's monitor is held until the finally block, which exits them
                        // in the same list order. Both loops run under the Methods lock, so the
                        // list they walk is the same.
                        Monitor.Enter(mi);
                    }

                    // The report is built fully in memory before any file I/O, so the file and the
                    // remote post carry identical text.
                    StringBuilder sb = new StringBuilder();
                    using (TextWriter writer = new StringWriter(sb)) {
                        // Report
                        string reportTime = DateTime.Now.ToString();
                        // Raw DateTime ticks: 100-nanosecond units in UTC.
                        long reportUTCTicks = DateTime.UtcNow.Ticks;
                        string clrVersion = Environment.Version.ToString();
                        string profilerVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                        writer.WriteLine("<report version='{0}' time='{1}' utc='{2}' clr='{3}' profiler='{4}'>",
                            RuntimeConfig.ReportVersion, reportTime, reportUTCTicks, clrVersion, profilerVersion);

                        // Report header
                        writer.WriteLine("<header><filename>{0}</filename><origin>{1}</origin></header>",
                            DALRORO.Profiler.Common.ContentHelper.EscapeXml(filename), DALRORO.Profiler.Common.ContentHelper.EscapeXml(origin));

                        // Summary
                        writer.WriteLine("<summary>");
                        foreach (MethodInfo mi in Private.Methods) {
                            MethodCaller total = mi.Total;
                            int activeCalls = mi.CurrentActiveCalls;
                            // A method appears in the summary if it has finished calls or calls
                            // still running. The active attribute is added only when nonzero; for
                            // example, 2 running calls gives " active='2'".
                            if (total.Calls != 0 || activeCalls != 0) {
                                string activeAttr = (activeCalls == 0) ? string.Empty : string.Format(" active='{0}'", activeCalls);
                                writer.WriteLine("<total {0}{1}/>", total.FormatStatusAttr(mi), activeAttr);
                            }
                        }
                        writer.WriteLine("</summary>");

                        // Calls
                        writer.WriteLine("<calls>");
                        // NOTE: iterate in same order!
                        foreach (MethodInfo mi in Private.Methods) {
                            // Only methods with finished calls are listed here. A method with only
                            // active calls shows in the summary but not under calls.
                            if (mi.Total.Calls != 0) {
                                mi.ListProfileStatus(writer);
                                if (clear) {
                                    mi.ClearProfileStatus();
                                }
                            }
                        }
                        writer.WriteLine("</calls>");

                        writer.WriteLine("</report>");
                    }

                    // Clears every method, including those skipped above because they had no
                    // finished calls.
                    if (clear) {
                        RuntimeLogger.Log.Info("TakeProfileSnapshot: clear timing status");
                        foreach (MethodInfo mi in Private.Methods) {
                            mi.ClearProfileStatus();
                        }
                    }

                    string data = sb.ToString();

                    {
                        string reportPath = Path.Combine(ReportFolder, filename);
                        // Write to file
                        try {
                            try {
                                // Errors are ignored here. If the folder is still missing,
                                // CreateText fails below and is logged by the catch.
                                Directory.CreateDirectory(ReportFolder);
                            } catch {
                            }

                            // The report is written to a .tmp file and then moved, so the final
                            // name appears only once the content is complete. File.Move throws if
                            // reportPath already exists; that is logged here and not rethrown.
                            string tempPath = reportPath + ".tmp";
                            using (StreamWriter fileWriter = File.CreateText(tempPath)) {
                                fileWriter.Write(data);
                            }
                            File.Move(tempPath, reportPath);

                            RuntimeLogger.Log.Info("TakeProfileSnapshot report saved to {0}", reportPath);
                        } catch (Exception ex) {
                            try {
                                // If logging with the path throws, the fallback logs the same
                                // exception without it.
                                RuntimeLogger.Log.Exception(string.Format("TakeProfileSnapshot: Error writing report file {0}", reportPath), ex);
                            } catch {
                                RuntimeLogger.Log.Exception("TakeProfileSnapshot: Error writing report file", ex);
                            }
                        }

                        // Runs even when the file write failed, because write errors are caught
                        // above.
                        RemoteControl.PostSnapshot(data, filename,
                            onSnapshotCompleted,
                            OnPostSnapshotCompleted);
                    }
                } catch (Exception ex) {
                    RuntimeLogger.Log.Exception("TakeProfileSnapshot failed", ex);
                    // Wraps any report-building or posting failure. The finally below still
                    // restores the stack and releases the monitors.
                    throw new RuntimeException("TakeProfileSnapshot failed", ex);
                } finally {
                    // Restore call stack
                    try {
                        // Calculate how much time passed while processing snapshot
                        int tickConsumed = DALRORO.Profiler.Common.HiResTimer.TickCount - tick0;
                        // If no call stack is present, the tick adjustment is skipped and only the
                        // monitors are released.
                        ThreadCallStack stack = Private.s_ThreadCallStack;
                        if (stack != null) {
                            // ToArray returns the frames top first. Pushing them back from the
                            // last index restores the original order. For [top, mid, bottom], i
                            // runs 2, 1, 0, so bottom goes in first. Each frame's Tick moves
                            // forward by the snapshot's duration.
                            CallStackFrame[] frames = stack.CallStack.ToArray();
                            stack.CallStack.Clear();
                            // Restore full call stack turning the method index around
                            int i = frames.Length;
                            while (i-- > 0) {
                                frames[i].Tick += tickConsumed;
                                stack.CallStack.Push(frames[i]);
                            }
                        }
                        // Unlock Methods and each method
                        foreach (MethodInfo mi in Private.Methods) {
                            // Monitor.Exit must run on the thread that entered, which it does
                            // here, inside the same lock block.
                            Monitor.Exit(mi);
                        }
                    } catch (Exception ex) {
                        RuntimeLogger.Log.Exception("TakeProfileSnapshot failed cleanup", ex);
                        throw new RuntimeException("TakeProfileSnapshot failed cleanup", ex);
                    } finally {
                        RuntimeLogger.Log.Info("TakeProfileSnapshot done");
                    }
                }
            }
        }

        /// <summary>
        /// Runs with the post's result. On success on Windows CE, the local report is deleted.
        /// snapshotCompleted is called in the finally block, so it runs whether or not the post
        /// succeeded.
        /// </summary>
        private static void OnPostSnapshotCompleted(bool ok, string filename, SnapshotCompletedHandler snapshotCompleted)
        {
            string fpath = Path.Combine(ReportFolder, filename);
            try {
                if (!ok) {
                    RuntimeLogger.Log.Warning("OnPostSnapshotCompleted failed, report={0}", fpath);
                } else {
                    RuntimeLogger.Log.Info("OnPostSnapshotCompleted ok, report={0}", fpath);

                    bool isCF = Environment.OSVersion.Platform == PlatformID.WinCE;
                    if (isCF) {
                        try {
                            // A failed delete is logged as a warning and not thrown, so the
                            // callback below still runs.
                            File.Delete(fpath);
                            RuntimeLogger.Log.Info("Removed pushed report {0}", fpath);

                        } catch (Exception ex) {
                            RuntimeLogger.Log.Warning("Error removing pushed report {0}: {1}", fpath ?? "(null)", ex.Message ?? "unknown reason");
                        }
                    }

                }
            } finally {
                if (snapshotCompleted != null)
                    snapshotCompleted(filename);
            }
        }

        public static void Shutdown()
        {
            // The flag makes a second Shutdown call return at once.
            if (IsShuttingDown)
                return;

            IsShuttingDown = true;

            RuntimeLogger.Log.Info("Shutdown initiated");

            // Try thread pool method
            if (ThreadPool.QueueUserWorkItem(ShutdownDo)) {
                return;
            }

            // Fall through and run it on this thread
            ShutdownDo(null);
        }

        /// <summary>
        /// Escalates in order: wait 3 seconds, call Application.Exit, wait 1 second, call
        /// Environment.Exit, then kill the process. Each step catches its own errors. The final log
        /// line runs only if none of them ended the process.
        /// </summary>
        private static void ShutdownDo(object state)
        {
            RuntimeLogger.Log.Info("Shutdown begin");

            // Wait 3 seconds for a clean UI shutdown
            Thread.Sleep(3000);

            ShutdownApplicationExit();

            Thread.Sleep(1000);

            ShutdownEnvironmentExit();

            ShutdownKillProcess();

            RuntimeLogger.Log.Info("Shutdown failed");
        }

        private static void ShutdownApplicationExit()
        {
            try {
                RuntimeLogger.Log.Info("Shutdown: call Application.Exit()");

                string pubkeyRef = "b77a5c561934e089";
                string typeName = "System.Windows.Forms.Application,System.Windows.Forms,Culture=neutral,Version=2.0.0.0,PublicKeyToken=" + pubkeyRef;
                // Loaded by assembly-qualified name through reflection, so no compile-time
                // reference to Windows Forms is needed. A null type is turned into an exception
                // and logged.
                Type appType = Type.GetType(typeName);
                if (appType == null) {
                    throw new Exception("Application type is null; assemblyname is " + typeName);
                }
                System.Reflection.MethodInfo exitMethod = appType.GetMethod("Exit", BindingFlags.Public | BindingFlags.Static);
                if (exitMethod == null) {
                    throw new Exception("Application.Exit is null");
                }
                // Static, parameterless call, so both the target and the arguments are null.
                exitMethod.Invoke(null, null);

            } catch (Exception ex) {
                RuntimeLogger.Log.Info("Shutdown: Application.Exit failed: {0}", ex.Message);
            }
        }

        private static void ShutdownEnvironmentExit()
        {
            try {
                RuntimeLogger.Log.Info("Shutdown: call Environment.Exit()");

                // Ends the process with exit code 0. It returns only if the call fails.
                Environment.Exit(0);

            } catch (Exception ex) {
                RuntimeLogger.Log.Info("Shutdown: Application.Exit failed: {0}", ex.Message);
            }
        }

        private static void ShutdownKillProcess()
        {
            try {
                RuntimeLogger.Log.Info("Shutdown: kill process");

                // Last resort, used when both exit calls left the process running.
                System.Diagnostics.Process.GetCurrentProcess().Kill();

            } catch (Exception ex) {
                RuntimeLogger.Log.Warning("Shutdown: kill process failed: {0}", ex.Message);
            }
        }

    }
}
