/*
 * Implements IAsyncResult for one operation whose state moves once from pending to completed,
 * either synchronously or asynchronously. SetComplete changes the state atomically, signals the
 * wait handle if one exists and then runs the callback. The ManualResetEvent is created only when
 * AsyncWaitHandle is read, so an operation nobody waits on allocates none. EndInvoke blocks until
 * completion, disposes the handle and rethrows the stored exception with its stack trace kept.
 */
#region Using Directives

using System;
using System.Diagnostics;
using System.Threading;

#endregion

namespace Velvarel.Core.Asynchronous
{
    /// <summary>
    /// An <see cref="IAsyncResult"/> completed once by <see cref="SetComplete"/>, carrying the exception (if any) to <see cref="EndInvoke()"/>.
    /// </summary>
    [DebuggerStepThrough]
    public class AsyncResult : IAsyncResult
    {
        #region Fields

        private const int StatePending = 0;

        private const int StateCompletedSynchronously = 1;

        private const int StateCompletedAsynchronously = 2;

        private readonly AsyncCallback asyncCallback;

        private readonly object asyncState;

        /// <summary>
        /// Held as an int so that Interlocked and VolatileRead can act on it.
        /// </summary>
        private int completedState = StatePending;

        private ManualResetEvent asyncWaitHandle;

        private Exception exception;

        #endregion Fields

        #region ctor

        public AsyncResult(AsyncCallback asyncCallback, object state = null)
        {
            this.asyncCallback = asyncCallback;
            this.asyncState = state;
        }

        #endregion ctor

        #region Properties

        public object AsyncState
        {
            get { return this.asyncState; }
        }

        public bool CompletedSynchronously
        {
            get { return Thread.VolatileRead(ref this.completedState) == StateCompletedSynchronously; }
        }

        public bool IsCompleted
        {
            get { return Thread.VolatileRead(ref this.completedState) != StatePending; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                if (this.asyncWaitHandle == null)
                {
                    var done = this.IsCompleted;
                    // The event starts signaled if the operation already finished, so a late
                    // waiter does not block.
                    var waitHandle = new ManualResetEvent(done);
                    // Only one thread's handle is published, and a thread that loses the race
                    // closes the one it made.
                    if (Interlocked.CompareExchange(ref this.asyncWaitHandle, waitHandle, null) != null)
                    {
                        waitHandle.Close();
                    }
                    else if (!done && this.IsCompleted)
                    {
                        // Completed while the handle was being created.
                        this.asyncWaitHandle.Set();
                    }
                }

                return this.asyncWaitHandle;
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Ends the operation of <paramref name="result"/>, rethrowing its exception.
        /// </summary>
        public static void EndInvoke(IAsyncResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            var asyncResult = result as AsyncResult;
            if (asyncResult == null)
            {
                throw new ArgumentException("Result is not an AsyncResult.", "result");
            }

            asyncResult.EndInvoke();
        }

        /// <summary>
        /// Completes the operation (only once) and calls the callback.
        /// </summary>
        public void SetComplete(Exception exception, bool completedSynchronously = false)
        {
            // Stored before the state change, and the interlocked exchange makes it visible to any
            // thread that then sees IsCompleted.
            this.exception = exception;
            var previousState = Interlocked.Exchange(ref this.completedState, completedSynchronously ? StateCompletedSynchronously : StateCompletedAsynchronously);
            if (previousState != StatePending)
            {
                throw new InvalidOperationException("The result can be set only once.");
            }

            // A handle created after this read is set by the getter's own recheck of IsCompleted.
            var waitHandle = this.asyncWaitHandle;
            if (waitHandle != null)
            {
                waitHandle.Set();
            }

            if (this.asyncCallback != null)
            {
                // The callback runs on the completing thread, inside SetComplete.
                this.asyncCallback(this);
            }
        }

        /// <summary>
        /// Waits for the operation to complete and rethrows the exception it completed with.
        /// </summary>
        public void EndInvoke()
        {
            if (!this.IsCompleted)
            {
                this.AsyncWaitHandle.WaitOne();
            }

            // The exchange ensures the handle is closed by only one caller.
            var waitHandle = Interlocked.Exchange(ref this.asyncWaitHandle, null);
            if (waitHandle != null)
            {
                waitHandle.Close();
            }

            if (this.exception != null)
            {
                // Keeps the original trace, which the throw below would otherwise replace.
                ExceptionUtil.PreserveStackTrace(this.exception);
                throw this.exception;
            }
        }

        #endregion Methods
    }
}
