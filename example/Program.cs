// Stands in for an application that the profiler's instrumentation tool has rewritten: each method
// calls the runtime as the rewritten code does, with its handle from methods.txt.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DALRORO.Profiler;

namespace Example
{
    static class Program
    {
        /// <summary>
        /// Passed as the first argument of every EnterMethod and EnterLeaveMethod call below. The
        /// second argument is the method's handle, numbered 0 to 5 in the order the methods appear.
        /// </summary>
        const int Magic = 970733422;

        static int s_Ticks;

        static void Main(string[] args)
        {
            Private.EnterMethod(Magic, 0);
            // Without an argument the loop runs for 3 seconds. A non-numeric argument makes
            // int.Parse throw after Main's EnterMethod has already been called.
            int seconds = args.Length > 0 ? int.Parse(args[0]) : 3;
            Console.WriteLine("Working for {0} s; reports and profiler.log go to {1}", seconds, Path.GetFullPath(Runtime.ReportFolder));
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
                Work();
            Console.WriteLine("{0} ticks", s_Ticks);
            Private.LeaveMethod();
            Private.TakeSnapshotAtMain();
        }

        static void Work()
        {
            Private.EnterMethod(Magic, 1);
            Fibonacci(12);
            Tick();
            Housekeeping();
            Thread.Sleep(50);
            Private.LeaveMethod();
        }

        static int Fibonacci(int n)
        {
            Private.EnterMethod(Magic, 2);
            // Fibonacci(12) returns 144 and, counting itself, makes 465 calls. Each of those calls
            // has its own EnterMethod and LeaveMethod pair.
            int result = n < 2 ? n : Fibonacci(n - 1) + Fibonacci(n - 2);
            Private.LeaveMethod();
            return result;
        }

        static void Tick()
        {
            // The single EnterLeaveMethod call stands in for an Enter and Leave pair, so Tick has
            // no LeaveMethod.
            Private.EnterLeaveMethod(Magic, 3);
            s_Ticks++;
        }

        /// <summary>
        /// Marked HideAtRuntime, yet its body still reports entry and exit with handle 4 like the
        /// unmarked methods. Cleanup, which it calls, is not marked.
        /// </summary>
        [HideAtRuntime]
        static void Housekeeping()
        {
            Private.EnterMethod(Magic, 4);
            Cleanup();
            Private.LeaveMethod();
        }

        static void Cleanup()
        {
            Private.EnterMethod(Magic, 5);
            Thread.Sleep(1);
            Private.LeaveMethod();
        }
    }
}
