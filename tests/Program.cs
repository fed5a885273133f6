using System.Threading;

namespace DALRORO.Profiler.Tests
{
    /// <summary>
    /// Run as an application by RuntimeTests. With no argument the runtime is to end the process
    /// with exit code 0 before this Main returns 1; with "first-calls" several threads make the
    /// application's first instrumented call at once, and 0 says that none of them failed.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "first-calls")
                return FirstCalls();

            Runtime.Shutdown();
            Thread.Sleep(30000);
            return 1;
        }

        static int FirstCalls()
        {
            int failures = 0;
            Barrier start = new Barrier(4);
            Thread[] threads = new Thread[4];
            for (int i = 0; i < threads.Length; i++)
            {
                threads[i] = new Thread(() =>
                {
                    start.SignalAndWait();
                    try
                    {
                        Private.EnterMethod(RuntimeTests.Magic, RuntimeTests.UnderHidden);
                        Private.LeaveMethod();
                    }
                    catch
                    {
                        Interlocked.Increment(ref failures);
                    }
                });
                threads[i].Start();
            }
            foreach (Thread thread in threads)
                thread.Join();
            return failures == 0 ? 0 : 2;
        }
    }
}
