#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

#endregion

namespace Velvarel.Core.Asynchronous
{
    /// <summary>
    /// The async lock.
    /// </summary>
    [DebuggerStepThrough]
    public static class AsyncLock
    {
        #region Class Variables

        /// <summary>
        /// The locks.
        /// </summary>
        private static readonly Dictionary<object, LockState> Locks = new Dictionary<object, LockState>();

        #endregion Class Variables

        #region Methods

        /// <summary>
        /// The enter.
        /// </summary>
        /// <param name="obj">
        /// The obj.
        /// </param>
        public static void Enter(object obj)
        {
            // Blocks until the lock is granted. Ownership is not tied to a thread, so a second
            // Enter on the same obj waits for an Exit even on the owning thread.
            EndEnter(BeginEnter(obj, null, null));
        }

        /// <summary>
        /// The exit.
        /// </summary>
        /// <param name="obj">
        /// The obj.
        /// </param>
        public static void Exit(object obj)
        {
            LockState lockState;
            AsyncResult asyncResult;
            lock (Locks)
            {
                // Exit on an object that is not locked throws.
                if (!Locks.TryGetValue(obj, out lockState)
                    || !lockState.Locked)
                {
                    throw new InvalidOperationException("Not locked");
                }

                // Ownership passes straight to the oldest waiter; Locked stays true. The waiter is
                // completed on the thread pool, not inside this lock, and reports
                // completedSynchronously false.
                if (lockState.Queue != null
                    && lockState.Queue.Count > 0)
                {
                    asyncResult = lockState.Queue.Dequeue();
                    ThreadPool.QueueUserWorkItem(ResultComplete, asyncResult);
                    return;
                }

                // With no waiters the entry is removed, so the dictionary does not keep obj
                // referenced.
                lockState.Locked = false;
                Locks.Remove(obj);
            }
        }

        /// <summary>
        /// The begin enter.
        /// </summary>
        /// <param name="obj">
        /// The obj.
        /// </param>
        /// <param name="asyncCallback">
        /// The async callback.
        /// </param>
        /// <param name="state">
        /// The state.
        /// </param>
        /// <returns>
        /// The begin enter.
        /// </returns>
        public static IAsyncResult BeginEnter(object obj, AsyncCallback asyncCallback, object state)
        {
            if (obj == null)
            {
                throw new ArgumentNullException();
            }

            LockState lockState;
            AsyncResult result;
            IAsyncResult asyncResult;
            lock (Locks)
            {
                // Keys use obj's Equals and GetHashCode, so objects that compare equal share one
                // lock.
                if (!Locks.TryGetValue(obj, out lockState))
                {
                    lockState = new LockState();
                    Locks.Add(obj, lockState);
                }

                result = new AsyncResult(asyncCallback, state);
                // The lock is granted at once only when it is free and nobody is queued, which
                // keeps waiters in FIFO order.
                if ((!lockState.Locked) && (lockState.Queue == null || lockState.Queue.Count == 0))
                {
                    lockState.Locked = true;
                    result.SetComplete(null, true);
                }
                else
                {
                    if (lockState.Queue == null)
                    {
                        lockState.Queue = new Queue<AsyncResult>();
                    }

                    // Waits here until Exit dequeues it.
                    lockState.Queue.Enqueue(result);
                }

                asyncResult = result;
            }

            return asyncResult;
        }

        /// <summary>
        /// The end enter.
        /// </summary>
        /// <param name="result">
        /// The result.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        ///  result is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        ///  result is not an AsyncResult object created by a call to BeginEnter.
        /// </exception>
        public static void EndEnter(IAsyncResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException();
            }

            var asyncResult = result as AsyncResult;
            if (asyncResult == null)
            {
                throw new ArgumentException("result");
            }

            asyncResult.EndInvoke();
        }

        /// <summary>
        /// The result complete.
        /// </summary>
        /// <param name="o">
        /// The o.
        /// </param>
        private static void ResultComplete(object o)
        {
            var result = (AsyncResult)o;
            result.SetComplete(null, false);
        }

        #endregion Methods

        private class LockState
        {
            #region Properties

            /// <summary>
            /// Gets or sets a value indicating whether locked.
            /// </summary>
            public bool Locked { get; set; }

            /// <summary>
            /// Gets or sets the queue.
            /// </summary>
            public Queue<AsyncResult> Queue { get; set; }

            #endregion Properties
        }
    }
}
