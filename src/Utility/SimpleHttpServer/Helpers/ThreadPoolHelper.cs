/*
 * Queues work on the thread pool and retries every 500 ms until the pool accepts it, so the caller
 * blocks while the pool refuses.
 */
using System.Threading;

namespace DALRORO.Utility.SimpleHttpServer.Helpers
{
    internal class ThreadPoolHelper
    {
        const int s_StartThreadRetryWait = 500;
            
        public ThreadPoolHelper()
        { }


        public static void StartThread(WaitCallback callback, object state)
        {
            while (!ThreadPool.QueueUserWorkItem(callback, state))
            {
                Thread.Sleep(s_StartThreadRetryWait);
            }
        }
    }

}
