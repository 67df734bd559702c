/*-----------------------------------------------------------------*
* Description : implement a generic thread-safe queue
*-----------------------------------------------------------------
*/

//== using ==
using System;
using System.Collections.Generic;
using System.Linq;

using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading;
//== namespaces ==

using Norvinia.Diagnostics;

namespace Norvinia.Queue
{
    /// <summary>
    /// Carries one item to OnProcessItem handlers; ProcessNextEvent uses the one-argument
    /// constructor, so RefObj is null there.
    /// </summary>
    public class ThreadSafeMsgQueueEventArgs<T> : EventArgs
    {
        protected T _queueItem;
        protected object _refObj;

        public T queueItem { get { return _queueItem; } }
        public object RefObj { get { return _refObj; } }

        public ThreadSafeMsgQueueEventArgs(T queueItem)
        {
            _queueItem = queueItem;
        }

        public ThreadSafeMsgQueueEventArgs(T queueItem, object refObj)
        {
            _queueItem = queueItem;
            _refObj = refObj;
        }
    }

    /// <summary>
    /// Wraps an exception thrown by an item handler; each constructor also writes the exception
    /// text through Trace.Error, so creating one logs it even when no handler listens.
    /// </summary>
    public class ThreadSafeMsgQueueExceptionEventArgs : EventArgs
    {
        protected Exception exception;
        protected object _refObject;

        public Exception Exception { get { return exception; } }
        public object RefObject { get { return _refObject; } }
        public ThreadSafeMsgQueueExceptionEventArgs(Exception e)
        {
            Trace.Error("ThreadSafeMsgQueueExceptionEventArgs: " + e.ToString());
            exception = e;
        }

        public ThreadSafeMsgQueueExceptionEventArgs(Exception e, object refObj)
        {
            Trace.Error("ThreadSafeMsgQueueExceptionEventArgs: " + e.ToString());
            exception = e;
            _refObject = refObj;
        }

    }


    // File: ThreadSafeMsgQueue.cs
    // Generic thread-safe queue 
    //
    // Use this to queue events for a processing thread to act on.
    // 
    // The queue itself is a simple System.Collections.Generic.Queue<T>,
    // so don't use it with large items, as they won't be released
    // until you Dequeue() them. 
    public class ThreadSafeMsgQueue<T>
    {

        public delegate void ProcessItemDlgt(object sender, ThreadSafeMsgQueueEventArgs<T> args);
        /// <summary>
        /// Raised on whichever thread calls ProcessNextEvent or ProcessAllAvailableEvents, once per
        /// dequeued item.
        /// </summary>
        public event ProcessItemDlgt OnProcessItem;

        public delegate void QueueItemProcessingExceptionDlgt(object sender, ThreadSafeMsgQueueExceptionEventArgs args);
        /// <summary>
        /// Receives exceptions from OnProcessItem handlers with the failed item as RefObject; with
        /// no subscriber they are only logged.
        /// </summary>
        public event QueueItemProcessingExceptionDlgt OnProcessItemException;

        protected Queue<T> _itemQueue;
        /// <summary>
        /// Auto-reset, so each Set releases one waiter and several Posts before a wait collapse
        /// into one signal; WaitForItem checks the count first so queued items are not missed.
        /// </summary>
        protected System.Threading.AutoResetEvent _waitProcess;
        /// <summary>
        /// While false, items can still be posted, but GetNextItem and ProcessNextEvent hand none
        /// out and Post does not signal.
        /// </summary>
        protected bool _processingEnabled = true;
        protected bool stop;
        // property Queue.Count
        public bool IsEmpty { get { return _itemQueue.Count == 0; } }
        public int Count { get { return _itemQueue.Count; } }

        public ThreadSafeMsgQueue()
        {
            this._itemQueue = new Queue<T>();
            _waitProcess = new System.Threading.AutoResetEvent(false);
        }

        // method Queue.Post
        public void Post(T queueItem)
        {
            // The queue object itself is the lock, shared by every method that adds, clears or
            // removes items.
            lock (_itemQueue)
            {
                _itemQueue.Enqueue(queueItem);
            }

            // Signals after the lock is released, and only while consumers may take items.
            if (_processingEnabled) _waitProcess.Set();
        }

        // method Queue.EnableProcessing
        public void EnableProcessing(bool enable)
        {
            bool cur = _processingEnabled;
            int queueCount = 0;

            lock (_itemQueue)
            {
                _processingEnabled = enable;
                queueCount = _itemQueue.Count;
            }

            // cur is read before the lock, and the event is set on any change while items wait,
            // switching off included, in which case a woken consumer gets no item.
            if (_processingEnabled != cur)
            {
                if (queueCount > 0) _waitProcess.Set();
            }
        }

        // method Queue.Enqueue
        public void Enqueue(T queueItem)
        {
            this.Post(queueItem);
        }

        // method Queue.Clear
        public void Clear()
        {
            lock (_itemQueue)
            {
                _itemQueue.Clear();
            }

            // Sets the event even though the queue is now empty, so a waiting consumer wakes and
            // finds nothing.
            if (_processingEnabled) _waitProcess.Set();
        }

        // method Queue.GetQueueSize
        public int GetQueueSize()
        {
            return (_itemQueue.Count);
        }

        public bool WaitForItem(int timeoutMs)
        {
            // True at once when items are queued, even while processing is off; otherwise waits up
            // to timeoutMs for a signal, and a true result does not promise an item, as after
            // Clear.
            if (GetQueueSize() > 0) return true;
            return _waitProcess.WaitOne(timeoutMs, false);
        }

        /*
         * Summary:
         *     Removes and returns the object at the beginning of the Queue.
         * Parameters:
         *   result:
         *     The object at the beginning of the Queue.
         * Returns:
         *     true if an object was removed from the beginning of the Queue; otherwise,
         *     false.
         */

        public bool TryDequeue(out T queueItemOut)
        {
            queueItemOut = default(T);
            // queueItemOut stays default(T) when nothing is taken.
            return GetNextItem(ref queueItemOut);

        }


        // method Queue.GetNextItem
        public bool GetNextItem(ref T queueItem)
        {
            bool foundAnEvent = false;

            lock (_itemQueue)
            {
                // Items are taken only while processing is enabled; queueItem is left untouched
                // otherwise.
                if ((_itemQueue.Count > 0) && (_processingEnabled))
                {
                    queueItem = _itemQueue.Dequeue();
                    foundAnEvent = true;
                }
            }
            return foundAnEvent;
        }

        // method Queue.ProcessNextEvent
        public bool ProcessNextEvent()
        {
            bool foundAnEvent = false;
            T queueItem = default(T);

            lock (_itemQueue)
            {
                if ((_itemQueue.Count > 0) && (_processingEnabled))
                {
                    queueItem = _itemQueue.Dequeue();
                    foundAnEvent = true;
                }
            }
            // The handler runs after the lock is released, so other threads can Post meanwhile; an
            // exception from it goes to the exception event, and the item still counts as
            // processed.
            if (foundAnEvent == true)
            {
                try
                {
                    IntOnProcessItem(new ThreadSafeMsgQueueEventArgs<T>(queueItem));
                }
                catch (Exception e)
                {
                    IntOnItemProcessingException(new ThreadSafeMsgQueueExceptionEventArgs(e, queueItem));
                }
            }
            return foundAnEvent;
        }

        // method Queue.ProcessAllAvailableEvents
        public int ProcessAllAvailableEvents()
        {
            int eventCount = 0;
            bool foundEvent;
            do
            {
                // Runs until the queue is empty or processing is off, so items posted during the
                // run are handled too; returns how many were taken.
                foundEvent = ProcessNextEvent();
                if (foundEvent) eventCount++;
            } while (foundEvent);
            return eventCount;
        }



        protected virtual void IntOnProcessItem(ThreadSafeMsgQueueEventArgs<T> workEventArgs)
        {
            // With no subscriber the dequeued item is dropped.
            if (this.OnProcessItem != null) OnProcessItem(this, workEventArgs);

        }

        protected virtual void IntOnItemProcessingException(ThreadSafeMsgQueueExceptionEventArgs workExceptionArgs)
        {
            if (this.OnProcessItemException != null) OnProcessItemException(this, workExceptionArgs);
        }



    }
}
