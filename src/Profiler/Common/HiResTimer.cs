using System;
using System.Runtime.InteropServices;

namespace DALRORO.Profiler.Common
{
    /// <summary>
    /// Time resolution auto-detecting TickCount: 1 millisecond or finer where available
    /// </summary>
    public static class HiResTimer
    {
        public enum Type : int { EnvironmentTickCount = 0, QueryPerformanceCounter = 1, timeGetTime = 2 };

        /// <summary>
        /// Timer resolution currently in use
        /// </summary>
        public static Type TimerType = SelectTimerType();

        /// <summary>
        /// Runs once during static initialization; preference is a verified 1 ms timeGetTime, then
        /// the performance counter, then Environment.TickCount.
        /// </summary>
        private static Type SelectTimerType()
        {
            // more lazy check for WinCE
            if (Environment.OSVersion.Platform == PlatformID.WinCE)
            {
                return Type.EnvironmentTickCount;
            }

            // Try to use the slightly coarser winmm timer: it's a simple function call and it's been proven to often have finer resolution
            // but it only has 1 millisecond resolution, which can be a problem if method enter/leave is less than a millisecond
            // Note that winmm.dll isn't available on N-editions of windows.
            if (TrySetTimeGetTime(timeGetTime_winmm, "winmm") ||
                TrySetTimeGetTime(timeGetTime_mmtimer, "mmtimer") ||
                TrySetTimeGetTime(timeGetTime_coredll, "coredll")   // for WinCE
                )
            {
                //Check for 1 ms resolution
                try
                {
                    // Measures the first tick step: a step of exactly 1 ms proves the timer runs
                    // at millisecond resolution, while a coarser step (e.g. 10 or 16) rejects it.
                    timeGetTimeTick0 = timeGetTime();
                    int t;
                    // Busy-waits until the counter moves; t is the size of that first step.
                    do { t = timeGetTime() - timeGetTimeTick0; } while (t == 0);

                    if (t == 1)
                        //we pass the check
                        return Type.timeGetTime;
                }
                catch /* ignored */ { }
            }

            //Try using more accurate QueryPerformanceCounter
            try
            {
                long qpf;	// QueryPerformance frequency
                // A frequency of 1000 gives no better than millisecond ticks and 0 would divide by
                // zero later, so both are rejected.
                if (QueryPerformanceFrequency(out qpf) && qpf != 1000 && qpf != 0)
                {
                    // Converts counts per second to counts per millisecond, e.g. 3,579,545 Hz
                    // gives 3579.545.
                    PerfFreq = qpf / 1000.0;
                    if (QueryPerformanceCounter(out PerfTick0))
                    {
                        //we pass the check
                        return Type.QueryPerformanceCounter;
                    }
                }
            }
            catch /* ignore */{ }

            return Type.EnvironmentTickCount; // fall back
        }

        #region QueryPerformanceCounter implementation of get_TickCount

        private static double PerfFreq;		// performance counter ticks per millisecond
        private static long PerfTick0;

        /// <summary>
        /// Retrieves the current value of the high-resolution performance counter that is maintained by the system.
        /// </summary>
        /// <param name="lpPerformanceCount">A pointer to a variable that the function sets, in counts, to the current performance-counter value. If the installed hardware does not support a high-resolution performance counter, the function fails.</param>
        /// <returns>  If the installed hardware supports a high-resolution performance counter, the return value is nonzero.
        /// If the installed hardware does not support a high-resolution performance counter, the return value is zero.</returns>
        [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceCounter")]
        private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        /// <summary>
        ///  Retrieves the frequency of the high-resolution performance counter that is maintained by the system.
        /// </summary>
        /// <param name="lpFrequency"> A pointer to a variable that the function sets, in counts per second, to the current performance-counter frequency. If the installed hardware does not support a high-resolution performance counter, the function fails.</param>
        /// <returns>
        /// If the installed hardware supports a high-resolution performance counter, the return value is nonzero.
        /// If the installed hardware does not support a high-resolution performance counter, the return value is zero.
        /// </returns>
        [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceFrequency")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);

        #endregion

        #region other implementations of get_TickCount


        /// <summary>
        /// Retrieves the number of milliseconds that have elapsed since the system was started.
        /// </summary>
        /// <returns></returns>
        [DllImport("winmm.dll", EntryPoint = "timeGetTime")]
        private static extern int timeGetTime_winmm();
        [DllImport("mmtimer.dll", EntryPoint = "timeGetTime")]
        private static extern int timeGetTime_mmtimer();
        [DllImport("coredll.dll", EntryPoint = "timeGetTime")]
        private static extern int timeGetTime_coredll();

        private delegate int timeGetTimeEntryPoint();

        private static int timeGetTimeTick0;

        private static timeGetTimeEntryPoint timeGetTime = null;
        private static string timeGetTimeDLLName = "";

        #endregion

        /// <summary>
        /// Tries to connect to a given entry-point to the timeGetTime function
        /// </summary>
        /// <param name="entrypoint"></param>
        /// <param name="name"></param>
        /// <returns>True if succeeded</returns>
        private static bool TrySetTimeGetTime(timeGetTimeEntryPoint entrypoint, string name)
        {
            try 
            { 
                // Calling the entry point once forces the DLL lookup, so a missing DLL or export
                // throws here instead of on the first real tick.
                entrypoint(); 
                timeGetTime = entrypoint; 
                timeGetTimeDLLName = name; 
                return true; 
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Ticks are milliseconds, counted from the moment the timer was selected for the
        /// high-resolution timers, or since system start for Environment.TickCount.
        /// </summary>
        public static int TickCount
        {
            get
            {
                switch (TimerType)
                {
                    default: // fall-back implementation
                        return Environment.TickCount;

                    case Type.QueryPerformanceCounter:   // instead of using Environment.TickCount, we use more precise performance counter
                        long now;
                        if (!QueryPerformanceCounter(out now))
                        {
                            RuntimeLogger.Log.Warning("QueryPerformanceCounter(tick) failed; falling back to Environment.TickCount");
                            TimerType = Type.EnvironmentTickCount;
                            // The timer type was just switched, so this recursive call takes the
                            // default branch and terminates.
                            return TickCount;
                        }
                        // Milliseconds since PerfTick0; the cast to int wraps after about 24.8
                        // days of elapsed time.
                        return (int)((now - PerfTick0) / PerfFreq);

                    case Type.timeGetTime:	                // from winmm.dll, accurate to 1 millisecond
                        int now2 = timeGetTime();
                        // Unsigned subtraction keeps the difference right across the 32-bit wrap
                        // of timeGetTime; values above int.MaxValue are clamped instead of turning
                        // negative.
                        uint diff = (uint)(now2 - timeGetTimeTick0);
                        if (diff > int.MaxValue)
                            return int.MaxValue;
                        return (int)diff;
                }
            }
        }

        public new static string ToString()
        {
            string str = "";
            str += String.Format("[{0} TickCount={1}", TimerType, TickCount);
            if (TimerType == Type.QueryPerformanceCounter)
                str += String.Format(" PerfTick0={0} PerfFreq={1}", PerfTick0, PerfFreq);
            else if (TimerType == Type.timeGetTime)
                str += String.Format(" tick0={0} dll={1}", timeGetTimeTick0, timeGetTimeDLLName);
            
            str += "]";
            return str;
        }
    }

}
