/*
 * Runtime side of the profiler: static entry points that profiled code calls on method entry and
 * exit, a one-time setup that registers methods from embedded resources, and automatic snapshots.
 * The first EnterMethod or EnterLeaveMethod call runs InitRuntimeModule, which decodes the
 * method-names resource into the shared Methods list, where the index equals the handle, and then
 * flags hidden methods from the second resource. Each thread keeps its own ThreadCallStack: entry
 * pushes a frame with a start tick, and exit pops it and credits the elapsed ticks and the caller
 * to the method. Snapshots get unique file names from GenerateUniqueReportFilename, and
 * TakeSnapshot waits for them only while a remote profiler is connected.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using DALRORO.Utility;
using DALRORO.Utility.Logging;
using DALRORO.Profiler.Config;
using DALRORO.Profiler.Common;

namespace DALRORO.Profiler
{
    public static class Private
    {
        #region Thread-sensitive data

        /// <summary>
        /// Each thread gets its own stack, left null until the first entry call on that thread
        /// creates it with the MethodCount current at that moment, which is after setup has
        /// registered the methods.
        /// </summary>
        [ThreadStatic]
        internal static ThreadCallStack s_ThreadCallStack;

        #endregion

        #region Static data

        /// <summary>
        /// Both resource names must match resources embedded in this assembly, or setup throws.
        /// </summary>
        static string s_ProfilerMethodNamesResource = "DALRORO.Profiler.names.bin";
        static string s_ProfilerHideAtRuntimeResource = "DALRORO.Profiler.hide.bin";
        /// <summary>
        /// Initial capacity only; the list grows past it as methods are registered.
        /// </summary>
        static int s_MethodInfoSize = 1000;
        /// <summary>
        /// Indexed by method handle; the same object is the lock that serializes setup.
        /// </summary>
        internal static IList<MethodInfo> Methods = new List<MethodInfo>(s_MethodInfoSize);
        /// <summary>
        /// Next handle to hand out; after registration it equals Methods.Count, because only
        /// RegisterMethod adds to the list.
        /// </summary>
        internal static int MethodCount = 0;
        static bool s_IsRuntimeModuleStarted = false;
        /// <summary>
        /// Set when the first setup has ended, done or failed; the entry points read it without
        /// the lock.
        /// </summary>
        static volatile bool s_IsRuntimeModuleInitialized = false;
        /// <summary>
        /// Used in report file names; it keeps "(unknown)" until setup resolves the calling
        /// assembly.
        /// </summary>
        static string ExecutableName = "(unknown)";
        /// <summary>
        /// Collects decoded names between "." separators; it is touched only during setup, which
        /// holds the Methods lock.
        /// </summary>
        static IList<string> s_DecodedNamesBuf = new List<string>();
        /// <summary>
        /// Last second-resolution timestamp handed out and its suffix counter, guarded by
        /// s_FilenameLock.
        /// </summary>
        static string s_LastFilenameTimestamp = String.Empty;
        static int s_LastFilenameUniqueExt = 0;
        static object s_FilenameLock = new object();

        #endregion

        #region Runtime initialization

        /// <summary>
        /// Idempotent: only the first caller gets past the started flag. It holds the lock until
        /// setup has ended, so a concurrent caller waits until every method is registered.
        /// </summary>
        internal static void InitRuntimeModule(Assembly callingAssembly)
        {
            // Methods doubles as the init lock; a call that setup itself makes on this thread
            // enters it again and returns at the started flag.
            System.Threading.Monitor.Enter(Methods);
            try
            {
                var startedOk = true;

                if (s_IsRuntimeModuleStarted)
                {
                    return;
                }
                // Set before any step that can fail, so a failed setup is not run again; the
                // finally block still marks the module initialized.
                s_IsRuntimeModuleStarted = true;

                // The log hook is attached before the filter level and logger are set up, so later
                // setup messages go through RuntimeLogger.
                LogManager.Instance.LogEvent += RuntimeLogger.OnLogEvent;

                // Check 'runtime-module'
                var level = RuntimeConfig.Instance.RuntimeModuleLogLevel;
                // Any level not listed here leaves the current FilterLevel unchanged.
                switch (level)
                {
                    case RuntimeLogLevel.All:
                        LogManager.Instance.FilterLevel = LogLevel.Trace;
                        break;

                    case RuntimeLogLevel.Errors:
                        LogManager.Instance.FilterLevel = LogLevel.Error;
                        break;

                    case RuntimeLogLevel.Off:
                        LogManager.Instance.FilterLevel = LogLevel.Off;
                        break;
                }

                RuntimeLogger.InitRuntimeLogger();

                // A null assembly fails setup; the outer catch passes this RuntimeException
                // through without wrapping it.
                if (callingAssembly == null)
                {
                    throw new RuntimeException("InitRuntimeModule: CallingAssembly is null");
                }

                // Resolved before the start message, which includes the name, and later used in
                // report file names.
                ExecutableName = ResolveAssemblyName(callingAssembly);

                var msg = String.Format("Profiled application '{0}' started", ExecutableName);
                if (level == RuntimeLogLevel.All)
                {
                    RuntimeLogger.Log.Info(msg);
                }
                else
                {
                    // If we cannot communicate then we need to display (Errors) or log (Off)
                    // Later we do the same about the message logged above
                    Runtime.RemoteControl.PostMessage(LogLevel.Info, RuntimeLogger.Log.Zone + ":" + msg);
                }

                RuntimeLogger.Log.Info("Setting: ReportFolderNetFull={0}", RuntimeConfig.Instance.ReportFolderNetFull);
                RuntimeLogger.Log.Info("Setting: ReportFolderNetCF={0}", RuntimeConfig.Instance.ReportFolderNetCF);
                RuntimeLogger.Log.Info("Setting: AutoSnapshot={0}", RuntimeConfig.Instance.AutoSnapshot);
                RuntimeLogger.Log.Info("Setting: TinyMethodAction={0}", RuntimeConfig.Instance.TinyMethodAction);
                RuntimeLogger.Log.Info("Setting: RuntimeModuleLogLevel={0}", RuntimeConfig.Instance.RuntimeModuleLogLevel);
                RuntimeLogger.Log.Info("Setting: AppType={0}", RuntimeConfig.Instance.AppType);
                RuntimeLogger.Log.Info("HiRes: {0}", HiResTimer.ToString());

                if (!startedOk)
                {
                    throw new RuntimeException("This application was not successfully profiled. Run the profiler again and fix any reported errors.");
                }

                var myAssembly = typeof(Private).Assembly;
                if (myAssembly == null)
                {
                    throw new RuntimeException("InitRuntimeModule: Missing 'Private' assembly");
                }

                // The whole resource is read into one buffer sized by the stream length.
                byte[] buf = null;
                using (var stm = myAssembly.GetManifestResourceStream(s_ProfilerMethodNamesResource))
                {
                    if (stm == null)
                    {
                        throw new RuntimeException("InitRuntimeModule: Missing method-names");
                    }
                    try
                    {
                        buf = new byte[stm.Length];
                        stm.Read(buf, 0, buf.Length);
                    }
                    catch (OutOfMemoryException)
                    {
                        // The failure message includes the number of bytes the buffer needed.
                        throw new RuntimeException("InitRuntimeModule: Out of memory loading method-names ({0} bytes needed)", stm.Length);
                    }

                    catch (Exception exc)
                    {
                        throw new RuntimeException("InitRuntimeModule: Failed to load method-names", exc);
                    }
                }

                // Decode calls OnNameDecoded for each name it reads, so Methods is fully populated
                // when it returns.
                try
                {
                    // This method invocation registers all methods
                    new Decoder().Decode(buf, OnNameDecoded);
                }
                catch (Exception exc)
                {
                    throw new RuntimeException("InitRuntimeModule: Failed to decode method-names", exc);
                }

                // Load and process 'hide-at-runtime'
                using (var stm = myAssembly.GetManifestResourceStream(s_ProfilerHideAtRuntimeResource))
                {
                    if (stm == null)
                    {
                        throw new RuntimeException("InitRuntimeModule: Missing 'HideAtRuntime' information");
                    }
                    using (var binReader = new BinaryReader(stm))
                    {
                        try
                        {
                            // Layout: an Int32 count followed by that many Int32 handles. For
                            // example, a count of 2 followed by 5 and 9 flags Methods[5] and
                            // Methods[9], so this must run after the names are decoded.
                            var count = binReader.ReadInt32();
                            for (var i = 0; i < count; i++)
                            {
                                var methodHandle = binReader.ReadInt32();
                                Methods[methodHandle].HideAtRuntime = true;
                            }
                        }
                        catch (Exception exc)
                        {
                            throw new RuntimeException("InitRuntimeModule: Failed to parse 'HideAtRuntime' attributes", exc);
                        }
                    }
                }

                // Started last, after every method has been registered and flagged.
                Runtime.StartControlServer();

                RuntimeLogger.Log.Info("InitRuntimeModule completed");
            }
            catch (RuntimeException rex) // Catch only to avoid nested Exception()-messages in RuntimeException()
            {
                // Rethrown as it is, so the message is not wrapped in a second "InitRuntimeModule
                // failed".
                throw rex;
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped in one RuntimeException with the original as its
                // inner exception.
                throw new RuntimeException("InitRuntimeModule failed", ex);
            }
            finally
            {
                // Set even when setup fails, so the entry points stop calling InitRuntimeModule,
                // and a waiting thread proceeds once the lock is released.
                s_IsRuntimeModuleInitialized = true;
                System.Threading.Monitor.Exit(Methods);
            }
        }

        /// <summary>
        /// Tries the manifest module name without its extension, then the Name part of the full
        /// assembly name, then the module scope name, and finally the fixed "noname-assembly"; any
        /// step that throws falls through to the next. For example, a module "MyApp.exe" gives
        /// "MyApp".
        /// </summary>
        private static string ResolveAssemblyName(Assembly asm)
        {
            if (asm.ManifestModule.Name != "<Unknown>")
            {
                try
                {
                    return Path.GetFileNameWithoutExtension(asm.ManifestModule.Name);
                }
                catch
                {
                    // Drop-through
                }
            }

            var fn = new AssemblyFullName(asm.FullName);
            if (!String.IsNullOrEmpty(fn.Name))
            {
                try
                {
                    return Path.GetFileName(fn.Name);
                }
                catch
                {
                    // Drop-through
                }
            }

            try
            {
                return Path.GetFileNameWithoutExtension(asm.ManifestModule.ScopeName);
            }
            catch
            {
                // Drop-through
            }

            return "noname-assembly";
        }

        /// <summary>
        /// Names arrive one at a time and "." closes a group: the first name is the type, the
        /// second the method, and the rest are parameters joined with commas. For example,
        /// "Ns.Foo", "Bar", "int", "string", "." registers "Ns.Foo.Bar" with "int,string".
        /// </summary>
        private static void OnNameDecoded(string name)
        {
            if (name != ".")
            {
                s_DecodedNamesBuf.Add(name);
                return;
            }

            // A group needs at least a type and a method name before its dot.
            if (s_DecodedNamesBuf.Count < 2)
            {
                throw new RuntimeException("OnNameDecoded: only read {0} before dot", s_DecodedNamesBuf.Count);
            }

            var type = s_DecodedNamesBuf[0];
            var method = s_DecodedNamesBuf[1];
            var paramsStr = "";
            for (var i = 2; i < s_DecodedNamesBuf.Count; ++i)
            {
                if (paramsStr.Length > 0)
                {
                    paramsStr += ",";
                }
                paramsStr += s_DecodedNamesBuf[i];
            }

            var fullName = String.Format("{0}.{1}", type, method);
            RegisterMethod(fullName, paramsStr);
            // Cleared so the next group starts empty.
            s_DecodedNamesBuf.Clear();
        }

        /// <summary>
        /// The handle is the method's position in Methods, because MethodCount and the list grow
        /// together.
        /// </summary>
        private static void RegisterMethod(string name, string parameters)
        {
            var methodHandle = MethodCount++;
            var methodInfo = new MethodInfo(name, parameters, methodHandle);
            Methods.Add(methodInfo);
        }

        #endregion

        #region Method instrumentation

        public static void EnterMethod(int magic, int methodHandle)
        {
            // The caller's value must equal this fixed constant before anything else runs; a
            // mismatch is logged and reported as assemblies that were not profiled together.
            if (magic != 970733422)
            {
                RuntimeLogger.Log.Error("EnterMethod: mismatching magic={0:X8} for handle={1}", magic, methodHandle);
                throw new RuntimeException("Not all assembly-files have been profiled together. Run the profiler again on all your application's assembly-files.");
            }

            try
            {
                // The volatile flag is read without the lock; a thread that races the first caller
                // blocks inside InitRuntimeModule until setup has ended.
                if (!s_IsRuntimeModuleInitialized)
                {
                    InitRuntimeModule(Assembly.GetCallingAssembly());
                }

                ThreadCallStack threadCallStack;
                try
                {
                    // Initialize thread-specific data in this thread
                    if (s_ThreadCallStack == null)
                    {
                        s_ThreadCallStack = new ThreadCallStack(MethodCount);
                    }
                    threadCallStack = s_ThreadCallStack;
                }
                catch (InvalidOperationException)
                {
                    // Ignore, as this exception is raised when
                    // the runtime was closed in this thread
                    // therefore we cannot be sure that all objects
                    // are in a sane state / not yet disposed/destroyed.
                    return;
                }

                // The frame records the method and its start tick; the stack is what LeaveMethod
                // later pops.
                CallStackFrame callStackFrame = default(CallStackFrame);
                callStackFrame.Method = Methods[methodHandle];
                callStackFrame.Method.OnMethodEnter(threadCallStack);
                // HideAtRuntimeLevel counts the hidden methods on this thread's stack and is
                // nonzero while any of them is active.
                if (callStackFrame.Method.HideAtRuntime)
                {
                    threadCallStack.HideAtRuntimeLevel++;
                }
                // The tick is read after the enter bookkeeping, so that work is not counted as
                // time spent in the method.
                callStackFrame.Tick = HiResTimer.TickCount;

                threadCallStack.CallStack.Push(callStackFrame);
            }
            catch (Exception exc)
            {
                // Logged here and then rethrown unchanged to the profiled code.
                RuntimeLogger.Log.Exception("EnterMethod", exc);
                throw;
            }
        }

        /// <summary>
        /// Pops the frame pushed by the matching EnterMethod; it does no magic check or setup,
        /// because an entry call always comes first on the thread.
        /// </summary>
        public static void LeaveMethod()
        {
            try
            {
                // Note: Better to make this call too late, than to use old tick-count in next method
                var tickCount = HiResTimer.TickCount;

                ThreadCallStack threadCallStack;
                try
                {
                    threadCallStack = s_ThreadCallStack;
                }
                catch (InvalidOperationException)
                {
                    // Ignore, as this exception is raised when
                    // the runtime was closed in this thread
                    // therefore we cannot be sure that all objects
                    // are in a sane state / not yet disposed/destroyed.
                    return;
                }

                var callStack = threadCallStack.CallStack;
                var popped = callStack.Pop();
                var methodInfo = popped.Method;

                // The level is checked before it is decremented below, so a hidden method's own
                // exit still takes the hidden path.
                if (threadCallStack.HideAtRuntimeLevel == 0)
                {
                    // Pass tick BEFORE me to next method in call stack
                    var ticksInMethod = (tickCount - popped.Tick);
                    var callerMethod = callStack.Peek().Method;
                    methodInfo.OnMethodLeave(threadCallStack, callerMethod, ticksInMethod);
                }
                else
                {
                    // Special case for @HideAtRuntime since we should not use:
                    // - ticksInMethod
                    // - callerMethod
                    // - MinElapsedWorkMs
                    methodInfo.OnMethodLeaveHideAtRuntime(threadCallStack);
                }

                // This undoes the increment made in EnterMethod for the same hidden method.
                if (methodInfo.HideAtRuntime)
                {
                    threadCallStack.HideAtRuntimeLevel--;
                }
            }
            catch (Exception exc)
            {
                RuntimeLogger.Log.Exception("LeaveMethod", exc);
                throw;
            }
        }

        /// <summary>
        /// Records a call in one step without pushing a frame, crediting it to the caller on top of
        /// the stack; while a hidden method is active, it records nothing.
        /// </summary>
        public static void EnterLeaveMethod(int magic, int methodHandle)
        {
            if (magic != 970733422)
            {
                RuntimeLogger.Log.Error("EnterLeaveMethod: mismatching magic={0:X8} for handle={1}", magic, methodHandle);
                throw new RuntimeException("Not all assembly-files have been profiled together. Run the profiler again on all your application's assembly-files.");
            }

            try
            {
                if (!s_IsRuntimeModuleInitialized)
                {
                    InitRuntimeModule(Assembly.GetCallingAssembly());
                }

                ThreadCallStack threadCallStack;
                try
                {
                    // Initialize thread-specific data in this thread
                    if (s_ThreadCallStack == null)
                    {
                        s_ThreadCallStack = new ThreadCallStack(MethodCount);
                    }
                    threadCallStack = s_ThreadCallStack;
                }
                catch (InvalidOperationException)
                {
                    // Ignore, as this exception is raised when
                    // the runtime was closed in this thread
                    // therefore we cannot be sure that all objects
                    // are in a sane state / not yet disposed/destroyed.
                    return;
                }

                if (threadCallStack.HideAtRuntimeLevel == 0)
                {
                    var callerMethod = threadCallStack.CallStack.Peek().Method;
                    var methodInfo = Methods[methodHandle];
                    methodInfo.OnMethodEnterLeave(callerMethod);
                }
            }
            catch (Exception exc)
            {
                RuntimeLogger.Log.Exception("EnterLeaveMethod", exc);
                throw;
            }
        }

        #endregion

        #region Snapshot to file (unique timestamp)

        /// <summary>
        /// Called both for automatic snapshots and for remote commands, so the shared counter is
        /// locked. For example, three calls in the same second give ts, ts-1 and ts-2, and a new
        /// second resets the suffix; the result is "profile-&lt;exe&gt;-&lt;ts&gt;.&lt;ext&gt;".
        /// </summary>
        internal static string GenerateUniqueReportFilename()
        {
            // Ensure unique filename due to timer granularity
            lock (s_FilenameLock)
            {
                var now = DateTime.Now;
                var ts = now.ToString(@"yyyyMMdd-HHmmss");
                if (ts == s_LastFilenameTimestamp)
                {
                    ts += String.Format("-{0}", ++s_LastFilenameUniqueExt);
                }
                else
                {
                    s_LastFilenameTimestamp = ts;
                    s_LastFilenameUniqueExt = 0;
                }
                return String.Format("profile-{0}-{1}.{2}", ExecutableName, ts, Naming.ReportInfo.Extension);
            }
        }

        #endregion

        #region AutoSnapshot

        /// <summary>
        /// The three public triggers differ only in the flag, whose name is recorded as the
        /// snapshot origin.
        /// </summary>
        public static void TakeSnapshotAtMain()
        {
            TakeSnapshot(AutoSnapshotFlag.Main);
        }

        public static void TakeSnapshotAtOnStop()
        {
            TakeSnapshot(AutoSnapshotFlag.OnStop);
        }

        public static void TakeSnapshotAtApplicationEnd()
        {
            TakeSnapshot(AutoSnapshotFlag.ApplicationEnd);
        }

        /// <summary>
        /// 4000 / 200 gives at most 20 polls, about four seconds of waiting.
        /// </summary>
        static int s_TakeSnapshotMaxWait = 4000;
        static int s_TakeSnapshotWaitInterval = 200;
        static object s_TakeSnapshotLock = new object();
        static IList<string> s_TakeSnapshotPending = new List<string>();

        /// <summary>
        /// Snapshots are serialized by s_TakeSnapshotLock. The file name is marked pending, the
        /// snapshot is requested with OnSnapshotCompleted as its callback, and the method then
        /// waits for the name to leave the pending list, or clears it itself when no remote
        /// profiler is connected.
        /// </summary>
        private static void TakeSnapshot(AutoSnapshotFlag snapshot)
        {
            lock(s_TakeSnapshotLock)
            {
                // Read before the request, so the connection state that decides whether to wait is
                // the one at the time of the request.
                var isConnected = Runtime.RemoteControl.IsConnected;
                var filename = GenerateUniqueReportFilename();
                var origin = snapshot.ToString();

                // Added before the request, so a completion that arrives quickly finds the name to
                // remove.
                lock (s_TakeSnapshotPending) s_TakeSnapshotPending.Add(filename);
                Runtime.TakeProfileSnapshot(filename, true, origin, OnSnapshotCompleted);

                // Wait for snapshot to complete

                if (isConnected)
                {
                    for (var i = 0; i < (s_TakeSnapshotMaxWait / s_TakeSnapshotWaitInterval); i++)
                    {
                        lock (s_TakeSnapshotPending)
                        {
                            if (!s_TakeSnapshotPending.Contains(filename))
                            {
                                break;
                            }
                        }

                        System.Threading.Thread.Sleep(s_TakeSnapshotWaitInterval);
                    }
                }
                else
                {
                    // With no remote profiler there is nothing to wait for, so the name is cleared
                    // at once.
                    OnSnapshotCompleted(filename);
                }

                bool ok;
                // ok is false only when all 20 polls ended with the name still pending.
                lock (s_TakeSnapshotPending) ok = !s_TakeSnapshotPending.Contains(filename);
                RuntimeLogger.Log.Info("TakeSnapshot completed, origin={0} ok={1} wait={2} filename={3}", origin, ok, isConnected, filename);
            }
        }

        /// <summary>
        /// Can run on the message-queue thread while TakeSnapshot polls the list under its own
        /// lock, so both also lock the list itself.
        /// </summary>
        private static void OnSnapshotCompleted(string filename)
        {
            RuntimeLogger.Log.Info("OnSnapshotCompleted");
            // Removing a name that is no longer in the list leaves the list unchanged.
            lock (s_TakeSnapshotPending) s_TakeSnapshotPending.Remove(filename);
        }

        #endregion
    }
}
