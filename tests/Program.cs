using System.Threading;

namespace DALRORO.Profiler.Tests
{
    /// <summary>
    /// Run as an application by RuntimeTests.ShutdownEndsTheApplication: the runtime is to end the
    /// process with exit code 0 before this Main returns 1.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            Runtime.Shutdown();
            Thread.Sleep(30000);
            return 1;
        }
    }
}
