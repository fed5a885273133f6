using System.Collections.Generic;
using System.Threading;

namespace DALRORO.Utility
{
    /// <summary>
    /// The members hide Queue&lt;T&gt; with new, so calls made through a Queue&lt;T&gt; reference
    /// skip the locking and the signal.
    /// </summary>
    public class BlockingQueue<T> : Queue<T>
    {
        public BlockingQueue()
        {
        }

        private AutoResetEvent m_waitEvent = new AutoResetEvent(false);
        private object m_lock = new object();

        public new void Enqueue(T item)
        {
            // This is the same lock as Dequeue's inner lock, so the count check and the signal
            // stay consistent.
            lock (m_waitEvent)
            {
                base.Enqueue(item);
                m_waitEvent.Set();
            }
        }

        public new T Dequeue()
        {
            return Dequeue(Timeout.Infinite);
        }

        /// <summary>
        /// timeout is in milliseconds, and -1 waits forever. On timeout it returns default(T),
        /// which cannot be told apart from an enqueued default value. m_lock admits one consumer at
        /// a time.
        /// </summary>
        public T Dequeue(int timeout)
        {
            // Need to dequeue safely, one at a time blocking all
            lock (m_lock)
            {
                // If we have data, return it. Otherwise wait for it to arrive.
                lock (m_waitEvent)
                {
                    if (Count > 0)
                    {
                        // Clear the wait event when we are returning data
                        m_waitEvent.Reset();
                        return base.Dequeue();
                    }
                }
                // Wait outside the inner lock so Enqueue calls are not blocked
                if (!m_waitEvent.WaitOne(timeout))
                    return default(T);

                // Taken under the inner lock, as Enqueue may be adding the next item
                lock (m_waitEvent)
                {
                    return base.Dequeue();
                }
            }
        }

        public new void Clear()
        {
            lock (m_lock)
            {
                lock (m_waitEvent)
                {
                    base.Clear();
                    m_waitEvent.Reset();
                }
            }
        }
    }

}
