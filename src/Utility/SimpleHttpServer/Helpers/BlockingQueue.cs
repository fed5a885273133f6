/*
 * A queue whose Dequeue blocks until an item arrives or a timeout passes. Producers add items
 * under the m_waitEvent lock and signal the event, while m_lock serializes consumers so only one
 * waits on the event at a time.
 */
using System.Collections.Generic;
using System.Collections;
using System.Threading;

namespace DALRORO.Utility.SimpleHttpServer.Helpers
{
    internal class BlockingQueue<T> : Queue
    {
        // worker thread waits until this event is signalled
        private AutoResetEvent m_waitEvent = new AutoResetEvent(false);

        // mutal exclusion lock for adding and removing items
        private object m_lock = new object();

        public BlockingQueue()
        { }


        public void Enqueue(T item)
        {
            lock (m_waitEvent)
            {
                base.Enqueue(item);
                m_waitEvent.Set();
            }
        }

        // wait and remove
        public T Dequeue()
        {
            return Dequeue(Timeout.Infinite);
        }

        // wait and remove
        public T Dequeue(int timeout)
        {
            lock (m_lock)
            {
                lock (m_waitEvent)
                {
                    if (this.Count > 0)
                    {
                        // The item is taken directly, so the event is reset; a signal left from an
                        // earlier Enqueue would otherwise let a later wait through with nothing
                        // queued.
                        m_waitEvent.Reset();
                        return (T) base.Dequeue();
                    }
                }

                // Waits up to timeout milliseconds, with Timeout.Infinite meaning forever; on
                // timeout it returns default(T), which is null for reference types.
                if (!m_waitEvent.WaitOne(timeout, false))
                    return default (T);

                lock (m_waitEvent)
                {
                    return (T) base.Dequeue();
                }
            }
        }


        public void Clear()
        {
            lock (m_lock)
            {
                lock (m_waitEvent)
                {
                    base.Clear();
                    // Reset together with the items so a leftover signal does not wake the next
                    // Dequeue.
                    m_waitEvent.Reset();
                }
            }
        }
    }
}
