using System;
using System.Threading;
using Xunit;

namespace DALRORO.Profiler.Tests
{
    public class QueueTests
    {
        /// <summary>
        /// A consumer that keeps up with its producer mostly waits, so it takes each item while the
        /// producer enqueues the next.
        /// </summary>
        static void HandOver(Action<string> enqueue, Func<int, string> dequeue)
        {
            const int count = 200000;
            Thread producer = new Thread(() =>
            {
                for (int i = 0; i < count; i++)
                {
                    // A pause now and then lets the consumer empty the queue and wait.
                    if (i % 1000 == 0)
                        Thread.Sleep(1);
                    enqueue(i.ToString());
                }
            });
            producer.Start();
            for (int i = 0; i < count; i++)
                Assert.Equal(i.ToString(), dequeue(5000));
            producer.Join();
        }

        [Fact]
        public void BlockingQueuesHandOverEveryItemInOrder()
        {
            DALRORO.Utility.BlockingQueue<string> queue = new DALRORO.Utility.BlockingQueue<string>();
            HandOver(queue.Enqueue, queue.Dequeue);

            DALRORO.Utility.SimpleHttpServer.Helpers.BlockingQueue<string> helpersQueue = new DALRORO.Utility.SimpleHttpServer.Helpers.BlockingQueue<string>();
            HandOver(helpersQueue.Enqueue, helpersQueue.Dequeue);
        }
    }
}
