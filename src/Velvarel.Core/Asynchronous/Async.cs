#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ConstrainedExecution;
using Velvarel.Core.Threading;
using System.Security.Permissions;
using System.Threading;

#endregion

namespace Velvarel.Core.Asynchronous
{
    /// <summary>
    /// The async class.
    /// </summary>
    [DebuggerStepThrough]
    public class Async : AsyncResult
    {
        /// <summary>
        /// The create work.
        /// </summary>
        /// <param name="createWork">
        /// The create work.
        /// </param>
        /// <param name="callback">
        /// The callback.
        /// </param>
        /// <param name="state">
        /// The state.
        /// </param>
        /// <param name="endCancelledResult"></param>
        /// <exception cref="System.ArgumentNullException">
        ///  createWork is null.
        /// </exception>
        protected Async(Func<Async, IEnumerator<IAsyncResult>> createWork, AsyncCallback callback, object state, AsyncCallback endCancelledResult)
            : this(callback, state, endCancelledResult)
        {
            // The null check runs after the chained constructor, so the callback and packed
            // counters already exist when it throws.
            if (createWork == null)
            {
                throw new ArgumentNullException("createWork");
            }

            // The work gets this instance so it can pass Callback to every operation it starts and
            // take finished results back with DequeueAsyncResult.
            this.enumerator = createWork.Invoke(this);
            // The first run happens on the constructing thread and continues until an operation
            // has not yet finished. If nothing is pending, the whole Async completes here with
            // completedSynchronously true, because hasBeenResumed is still false.
            this.Resume();
        }

        /// <summary>
        /// The async inbox.
        /// </summary>
        private readonly Queue<IAsyncResult> inbox = new Queue<IAsyncResult>();

        /// <summary>
        /// Initializes a new instance of the <see cref="Async"/> class.
        /// </summary>
        private Async(AsyncCallback callback, object state, AsyncCallback endCancelledResult)
            : base(callback, state)
        {
            // Wait starts at 65535. Completions that arrive before the first AtomicSetWait only
            // collect in the inbox and cannot trigger Resume early.
            this.waitAndInboxCounts.Initialize();

            this.endCancelledResult = endCancelledResult;

            // Every operation the work starts must be given this callback. Otherwise its
            // completion is never queued or counted, and the work never resumes.
            this.Callback = this.OnAsyncOperationCompleted;

            // Each yield waits for one completion by default. Raise WaitCount before a yield to
            // wait for several operations; OnAsyncOperationCompleted sets it back to 1 after each
            // resume.
            this.WaitCount = 1;
        }

        /// <summary>
        /// Gets the async callback.
        /// </summary>
        public AsyncCallback Callback { get; private set; }

        #region Public Methods

        /// <summary>
        /// The begin execute.
        /// </summary>
        /// <param name="createWork">
        /// The create work.
        /// </param>
        /// <param name="outer">
        /// The outer.
        /// </param>
        /// <returns>
        /// The begin execute.
        /// </returns>
        public static Async BeginExecute(Func<Async, IEnumerator<IAsyncResult>> createWork, Async outer, AsyncCallback endCancelledResult = null)
        {
            // The nested Async completes into outer's inbox. The outer work should yield it and
            // then take it back with DequeueAsyncResult, like any other operation.
            return new Async(createWork, outer.Callback, null, endCancelledResult);
        }

        /// <summary>
        /// The begin execute.
        /// </summary>
        /// <param name="createWork">
        /// The create work.
        /// </param>
        /// <param name="callback">
        /// The callback.
        /// </param>
        /// <param name="state">
        /// The state.
        /// </param>
        /// <returns>
        /// The begin execute.
        /// </returns>
        public static Async BeginExecute(Func<Async, IEnumerator<IAsyncResult>> createWork, AsyncCallback callback = null, object state = null, AsyncCallback endCancelledResult = null)
        {
            return new Async(createWork, callback, state, endCancelledResult);
        }

        /// <summary>
        /// The end execute.
        /// </summary>
        /// <param name="result">
        /// The result.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        ///  result is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// The result is not an Async.
        /// </exception>
        public static void EndExecute(IAsyncResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            var async = result as Async;
            if (async == null)
            {
                throw new ArgumentException("The result is not an Async.", "result");
            }

            async.EndExecute();
        }

        /// <summary>
        /// The execute.
        /// </summary>
        /// <param name="createWork">
        /// The create work.
        /// </param>
        public static void Execute(Func<Async, IEnumerator<IAsyncResult>> createWork, AsyncCallback endCancelledResult = null)
        {
            // Blocks the calling thread in EndExecute until the work has finished.
            Async.BeginExecute(createWork, null, null, endCancelledResult).EndExecute();
        }

        /// <summary>
        /// The end execute.
        /// </summary>
        public void EndExecute()
        {
            this.EndInvoke();
        }

        /// <summary>
        /// The dequeue async result.
        /// </summary>
        /// <returns>
        /// The <see cref="IAsyncResult"/>.
        /// </returns>
        public IAsyncResult DequeueAsyncResult()
        {
            IAsyncResult result;
            lock (this.inbox)
            {
                // Results come out in completion order, not start order. When several operations
                // are awaited together, tell them apart by reference. Dequeue on an empty queue
                // throws InvalidOperationException.
                result = this.inbox.Dequeue();
            }

            return result;
        }

        /// <summary>
        /// Gets or sets the wait count.
        /// </summary>
        public ushort WaitCount { get; set; }

        /// <summary>
        /// The cancel.
        /// </summary>
        public void Cancel()
        {
            if (this.canceled)
            {
                throw new InvalidOperationException("Async cannot be canceled more than once.");
            }

            // The flag is set before SetComplete so that Resume stops advancing the work. From
            // then on, completions go to endCancelledResult when one was given. Operations already
            // started are not stopped.
            this.canceled = true;

            // completedSynchronously should not be true if the async has started (call the complete sync frame) and will be completed
            // on an async callback frame (in which case complete it async).
            this.SetComplete(new OperationCanceledException(), !this.hasBeenResumed);
        }

        #endregion Public Methods

        #region Non-Public Methods

        /// <summary>
        /// The on completed.
        /// </summary>
        protected virtual void OnCompleted()
        {
            // In this case, completed synchronously because this is called by Resume which is called in two places, once by whatever
            // thread gets fired in this thread's constructor, and again in a callback, so no way to be sure.
            this.SetComplete(null, !this.hasBeenResumed);
        }

        /// <summary>
        /// Resume.
        /// </summary>
        private void Resume()
        {
            Exception exception = null;
            // Cancel has already completed the result, so the work is not advanced any further.
            if (this.canceled)
            {
                return;
            }

            // An exception from the work body, including from its End and Dequeue calls, becomes
            // the completion exception instead of escaping to the thread that resumed it.
            try
            {
                // Iterate over an enumerator until it yields a non complete iasyncresult
                while (this.enumerator.MoveNext())
                {
                    // The step just run may itself have called Cancel.
                    if (this.canceled)
                    {
                        return;
                    }

                    // Either we come back immediately because the op finished already, or we can exit this frame and continue on a callback thread.
                    if (!this.waitAndInboxCounts.AtomicSetWait(this.WaitCount))
                    {
                        // Waiting on the next IAR
                        return;
                    }

                    // The next IAR has completed already
                }
            }

            catch (Exception processException)
            {
                // The work is finished at this point; it is completed with this exception below.
                exception = processException;
            }

            // When canceled, Cancel has already called SetComplete, so it is not called a second
            // time.
            if (!this.canceled)
            {
                if (exception == null)
                {
                    // OnCompleted is virtual so Async<T> can require a return value before
                    // completing.
                    this.OnCompleted();
                }
                else
                {
                    // In this case, completed synchronously because this is called by Resume which is called in two places, once by whatever
                    // thread gets fired in this thread's constructor, and again in a callback, so no way to be sure.
                    this.SetComplete(exception, !this.hasBeenResumed);
                }
            }

            // This is reached only after the work has run to its end or thrown. The returns inside
            // the loop keep the enumerator for the next completion to resume.
            this.enumerator.Dispose();
            this.enumerator = null;
        }

        /// <summary>
        /// The on async operation completed.
        /// </summary>
        /// <param name="result">
        /// The result.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        ///  result is null.
        /// </exception>
        private void OnAsyncOperationCompleted(IAsyncResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException();
            }

            // After Cancel, finished operations are handed to endCancelledResult so their End
            // methods can still be called. Without a handler they are still queued and counted.
            if (this.canceled && this.endCancelledResult != null)
            {
                this.endCancelledResult(result);
                return;
            }

            // Enqueue before counting. The resume triggered by the count may dequeue at once, so
            // the result must already be in the inbox.
            lock (this.inbox)
            {
                this.inbox.Enqueue(result);
            }

            // Only the completion that brings the inbox up to the wait count resumes the work;
            // earlier ones just wait in the queue.
            if (this.waitAndInboxCounts.AtomicIncrementInbox())
            {
                this.WaitCount = 1;
                // Completions after this point report completedSynchronously false.
                this.hasBeenResumed = true;
                this.Resume();
            }
        }

        /// <summary>
        /// Two 16-bit counters share one int so both change in a single atomic update: wait in the
        /// high half, inbox in the low half. Wait 2 with inbox 1 is 0x00020001 (131073).
        /// </summary>
        [DebuggerStepThrough]
        private struct WaitAndInboxCounts
        {
            private int waitAndInboxCounts;

            private WaitAndInboxCounts(int waic)
            {
                this.waitAndInboxCounts = waic;
            }

            private ushort Wait
            {
                get
                {
                    // With wait 65535 the int is negative. The shift sign-extends, but the cast
                    // keeps only 16 bits, so the result is still 65535.
                    return (UInt16)(this.waitAndInboxCounts >> 16);
                }

                set
                {
                    // The ushort is widened to int before the shift; 65535 << 16 gives 0xFFFF0000.
                    // The current inbox is ORed back in.
                    this.waitAndInboxCounts = value << 16 | this.Inbox;
                }
            }

            private ushort Inbox
            {
                get
                {
                    return (UInt16)this.waitAndInboxCounts;
                }

                set
                {
                    // int & uint is evaluated as long; casting back to int keeps the same 32-bit
                    // pattern with the wait half unchanged.
                    this.waitAndInboxCounts = (int)((this.waitAndInboxCounts & 0xFFFF0000) | value);
                }
            }

            /// <summary>
            /// The initialize.
            /// </summary>
            public void Initialize()
            {
                // Set an artificial wait, assuring no IAR completions can be cleared before the first wait.
                this.Wait = UInt16.MaxValue;
            }

            /// <summary>
            /// The atomic set wait.
            /// </summary>
            /// <param name="numberOpsToWaitFor">
            /// The number ops to wait for.
            /// </param>
            /// <returns>
            /// The atomic set wait.
            /// </returns>
            public bool AtomicSetWait(ushort numberOpsToWaitFor)
            {
                // Both atomic methods go through InterlockedEx.Morph on the same int. SetWait and
                // IncrementInbox compute the new value only from the old one.
                return InterlockedEx.Morph<bool, ushort>(ref this.waitAndInboxCounts, numberOpsToWaitFor, SetWait);
            }

            /// <summary>
            /// The atomic increment inbox.
            /// </summary>
            /// <returns>
            /// The atomic increment inbox.
            /// </returns>
            internal bool AtomicIncrementInbox()
            {
                return InterlockedEx.Morph<bool, object>(ref this.waitAndInboxCounts, null, IncrementInbox);
            }

            internal void AtomicDecrementInbox(int count)
            {
                // count must not exceed the current inbox. Otherwise the borrow crosses into the
                // wait half: inbox 0 minus 1 leaves inbox 65535 and lowers wait by one.
                System.Threading.Interlocked.Add(ref this.waitAndInboxCounts, -count);
            }

            /// <summary>
            /// The set wait.
            /// </summary>
            /// <param name="i">
            /// The waitAndInboxCounts.
            /// </param>
            /// <param name="numberOpsToWaitFor">
            /// The number ops to wait for.
            /// </param>
            /// <param name="allCompleted">
            /// Whether all awaited operations have completed.
            /// </param>
            /// <returns>
            /// The set wait.
            /// </returns>
            private static int SetWait(int i, ushort numberOpsToWaitFor, out bool allCompleted)
            {
                var state = new WaitAndInboxCounts(i);
                state.Wait = numberOpsToWaitFor;
                // >= because completions may have arrived before this wait was set. With inbox 2
                // and wait 1, the result is true, inbox 1 and wait 65535.
                allCompleted = state.Inbox >= state.Wait;
                if (allCompleted)
                {
                    state.Inbox -= state.Wait;
                    // The wait is re-armed at 65535 so that completions arriving while this thread
                    // keeps looping do not start a second Resume.
                    state.Wait = UInt16.MaxValue;
                }

                return state.ToInt32();
            }

            /// <summary>
            /// The increment inbox.
            /// </summary>
            /// <param name="i">
            /// The waitAndInboxCounts.
            /// </param>
            /// <param name="notUsed">
            /// Not used.
            /// </param>
            /// <param name="allCompleted">
            /// Whether all awaited operations have completed.
            /// </param>
            /// <returns>
            /// The <see cref="int"/>.
            /// </returns>
            private static int IncrementInbox(int i, object notUsed, out bool allCompleted)
            {
                var state = new WaitAndInboxCounts(i);
                state.Inbox += 1;
                // Equality, not >=. Only the completion that reaches the wait exactly resumes the
                // work. With wait 2, the first completion leaves inbox 1 (false); the second gives
                // true, inbox 0, wait 65535.
                allCompleted = state.Inbox == state.Wait;
                if (allCompleted)
                {
                    state.Inbox -= state.Wait;
                    state.Wait = UInt16.MaxValue;
                }

                return state.ToInt32();
            }

            private int ToInt32()
            {
                return this.waitAndInboxCounts;
            }
        }

        #endregion Non-Public Methods

        #region Fields

        /// <summary>
        /// The end cancel result.
        /// </summary>
        private readonly AsyncCallback endCancelledResult;

        /// <summary>
        /// The enumerator.
        /// </summary>
        private IEnumerator<IAsyncResult> enumerator;

        /// <summary>
        /// The wait and inbox counts.
        /// </summary>
        private WaitAndInboxCounts waitAndInboxCounts;

        /// <summary>
        /// The canceled.
        /// </summary>
        private volatile bool canceled;

        /// <summary>
        /// The has been resumed.
        /// </summary>
        private bool hasBeenResumed;

        #endregion Fields
    }
}
