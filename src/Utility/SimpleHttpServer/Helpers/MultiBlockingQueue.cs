using System;
using System.Collections.Generic;
using System.Threading;

namespace DALRORO.Utility.SimpleHttpServer.Helpers
{
    // MultiBlockingQueue is a BlockingQueue that forwards the items to all queues 
    // allocated with AllocateQueue. Each queue only gets the items queued after 
    // itself has been allocated.

    internal class MultiBlockingQueue<T> : IDisposable
    {
        bool disposed = false;
        
        BlockingQueue<T> m_ItemQueue = new BlockingQueue<T>();

        bool m_IsRunning = true;
        object m_BlockingQueuesLock = new object();
        IList<BlockingQueue<T>> m_BlockingQueues = new List<BlockingQueue<T>>();

        public MultiBlockingQueue()
        {
            // The forwarding thread starts at construction and runs until Close.
            ThreadPool.QueueUserWorkItem(DequeueThread, null);
        }


        // add items to this queue
        public void Enqueue(T item)
        {
            m_ItemQueue.Enqueue(item);
        }


        // worker thread dequeues all items added to the BlockingQueue and
        // enqueues them to all allocated subqueues
        void DequeueThread(object state)
        {
            while(m_IsRunning)
            {
                var item = m_ItemQueue.Dequeue();
                // Checked after the wait, so the wake-up item from Close is not forwarded.
                if (!m_IsRunning) break;
                // A null item ends the thread, so null values are never forwarded.
                if (item == null) return;

                // The lock stops AllocateQueue and ReleaseQueue from changing the list during
                // forwarding. Every subqueue gets the same item reference.
                lock(m_BlockingQueuesLock)
                {
                    foreach(var q in m_BlockingQueues)
                        q.Enqueue(item);
                }
            }
        }


        public void Close()
        {
            m_IsRunning = false;
            // wakes the worker thread from its wait, so it sees the flag and ends
            m_ItemQueue.Enqueue(default(T));
        }


        // call this method to add a BlockingQueue that receives all
        // items enqueued after the allocation
        public BlockingQueue<T> AllocateQueue()
        {
            var q = new BlockingQueue<T>();
            lock(m_BlockingQueuesLock)
            {
                m_BlockingQueues.Add(q);
            }
            return q;
        }


        // unallocate/remove a Queue previously created with AllocateQueue
        public void ReleaseQueue(BlockingQueue<T> bq)
        {
            lock(m_BlockingQueuesLock)
            {
                // Items already queued in the released queue stay there.
                m_BlockingQueues.Remove(bq);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // A second Dispose does nothing. Close runs only when disposing is true.
            if (disposed) return;

            if (disposing)
            {
                Close();
            }
            disposed = true;
        }
    }
}
