using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using Velvarel.Core.Asynchronous;

namespace Velvarel.Core.Seda
{
    /// <summary>
    /// A stage in a staged event-driven architecture pipeline. Stages consist of a bounded event queue, an event handler, and a
    /// set of threads that operate on the queue by passing events through it to the event handler.
    /// </summary>
    /// <typeparam name="T">the type of event handled by this stage</typeparam>
    public abstract class Stage<T>
        : IDisposable
        where T : Event
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Stage<T>));
        // Object to synchronize on.
        private readonly object lockObject = new object();
        private int maxConcurrency = 1; // Maximum number of event handlers executed concurrently.
        private int maxBatchSize = 1; // Maximum number of events assigned per event handler.
        private int disposed; // Has this instance been disposed?
        /// <summary>
        /// Replaced by a new list on every dequeue and set to null on dispose, so anything touching
        /// it must check disposed first.
        /// </summary>
        private List<T> eventQueue; // The queue of events that have yet to be handled.
        private Queue<WaitingEvent> waiters; // Synchronous enqueuers waiting for room.
        /// <summary>
        /// Null when no flush is pending; taken all at once when the stage drains.
        /// </summary>
        private List<AsyncResult> flushers; // Flushers waiting to be notified when the queue is empty.
        private StageEventHandler<T> handler; // This stage's event handler.
        private int millisecondDelay; // The delay to batch events.
        /// <summary>
        /// At most one timer is pending; it is disposed as soon as a full batch is queued.
        /// </summary>
        private Timer delayTimer; // Timer to dequeue events on delay.
        private int running; // The number of StageEventHandler.HandleEvents() calls in progress.

        /// <summary>
        /// Create a stage with a specified event handler.
        /// </summary>
        /// <param name="handler">the event handler to handle events enqueued on this stage</param>
        /// <exception cref="ArgumentNullException"><code>handler</code> is null</exception>
        protected Stage(StageEventHandler<T> handler)
        {
            if(handler == null) throw new ArgumentNullException();
            eventQueue = new List<T>();
            waiters = new Queue<WaitingEvent>();
            this.handler = handler;
            // This runs before derived constructor bodies, so a derived stage's fields are still
            // unset when the handler gets it.
            this.handler.Stage = this;
        }

        /// <summary>
        /// The maximum number of events to batch to the event handler at one time; 1 &lt;= this.MaximumBatchSize. (default = 1)
        /// </summary>
        /// <value>The maximum batch size</value>
        /// <exception cref="ArgumentOutOfRangeException"><code>value</code> is less than 1</exception>
        public int MaxBatchSize
        {
            get { return maxBatchSize; }
            set
            {
                ThrowIfDisposed();
                if(value < 1)
                    throw new ArgumentOutOfRangeException();
                // The dispatch loop reads this under the lock; a new size applies to the next
                // batch taken.
                lock(lockObject)
                    maxBatchSize = value;
            }
        }

        /// <summary>
        /// Delay before handling on a partial batch. (default = 0)
        /// </summary>
        /// <value>The delay in milliseconds</value>
        /// <exception cref="ArgumentOutOfRangeException"><code>value</code> is negative</exception>
        public int MillisecondDelay
        {
            set
            {
                ThrowIfDisposed();
                if (value < 0)
                    throw new ArgumentOutOfRangeException();
                // A pending timer keeps its old due time; the new delay applies to the next timer
                // started.
                lock (lockObject)
                    millisecondDelay = value;
            }
        }

        /// <summary>
        /// The maximum number of handler calls that are permitted to run concurrently; 1 &lt;= value. (default = 1)
        /// </summary>
        /// <remarks>
        /// Increasing O increases concurrency in an attempt to increase the rate at which events are handled. The number of
        /// threads used is O + the number of threads owned by the stage (typically one or two threads). If the recipient handler
        /// is thread safe, then the effective rate at which events are handled is linear in O until some downstream bottleneck is
        /// reached. If a downstream bottleneck is reached, increasing O will not increase the event handling rate. In such a state,
        /// the total number of threads will be O + number of threads used by handlers on downstream stages.
        /// </remarks>
        /// <value>The maximum concurrency</value>
        /// <exception cref="ArgumentOutOfRangeException"><code>value</code> is less than 1</exception>
        public int MaxConcurrency
        {
            get { return maxConcurrency; }
            set
            {
                ThrowIfDisposed();
                if(value < 1)
                    throw new ArgumentOutOfRangeException();
                int oldConcurrency;
                lock(lockObject)
                {
                    oldConcurrency = maxConcurrency;
                    maxConcurrency = value;
                }
                // Raising the limit starts handlers for queued events now. Lowering it stops no
                // running handler; it only holds back new batches.
                if(oldConcurrency < maxConcurrency)
                    DequeueAndHandleEvents();
            }
        }

        /// <summary>
        /// The current number of events queued waiting to be handled by the stage's event handler. Terminal states are discarded. This
        /// value is approximate since events are added and removed and being handled concurrently with access of this property.
        /// </summary>
        /// <value>The event queue count</value>
        public int Queued
        {
            // After dispose eventQueue is null, so the disposed check must come first.
            get { return (disposed != 0) ? 0 : eventQueue.Count; }
        }

        /// <summary>
        /// The current number of running <see cref="StageEventHandler{T}.HandleEvents"/> calls. This value is approximate since
        /// events are added and removed and queued concurrently with access of this property.
        /// </summary>
        /// <value>The running <see cref="StageEventHandler{T}.HandleEvents"/> calls</value>
        public int RunningEventHandlers
        {
            get { return running; }
        }

        /// <summary>
        /// The current number of blocking enqueuers waiting for queue space. This value is approximate for the same reasons as
        /// <see cref="P:Queued"/>.
        /// </summary>
        /// <value>The number of blocking enqueuers</value>
        public int Waiters
        {
            get { return (disposed != 0) ? 0 : waiters.Count; }
        }

        private bool Flushing
        {
            // While a flush waits, new events are refused and waiters stay out of the queue, so
            // the queue can reach empty.
            get { return (disposed == 0) && (flushers != null) && (0 < flushers.Count); }
        }

        /// <summary>
        /// Enqueue an event into the stage. Throws an exception if the stage is full and cannot accept more events.
        /// </summary>
        /// <param name="eventToQueue">the event to enqueue</param>
        /// <exception cref="ObjectDisposedException">this instance has been disposed</exception>
        /// <exception cref="StageFullException">the event cannot be enqueued because the event queue is full</exception>
        public void Enqueue(T eventToQueue)
        {
            ThrowIfDisposed();
            if(!TryEnqueue(eventToQueue))
                throw new StageFullException();
        }

        /// <summary>
        /// Try to enqueue an event into the stage. Returns false if the stage is full and cannot accept more events.
        /// </summary>
        /// <param name="eventToQueue">the event to enqueue</param>
        /// <returns>true iff the event was added to the queue</returns>
        /// <exception cref="ObjectDisposedException">this instance has been disposed</exception>
        public bool TryEnqueue(T eventToQueue)
        {
            ThrowIfDisposed();
            bool admitted;
            lock(lockObject)
            {
                // During a flush even a stage with room refuses, so Enqueue throws
                // StageFullException.
                if(Flushing)
                    return false;
                admitted = Admission(eventToQueue);
                if(admitted)
                {
                    eventQueue.Add(eventToQueue);
                    // A full batch cancels the delay and is dispatched at once.
                    if (eventQueue.Count >= maxBatchSize)
                    {
                        if(delayTimer != null)
                        {
                            delayTimer.Dispose();
                            delayTimer = null;
                        }
                    }
                    else if(0 < millisecondDelay)
                    {
                        // Partial batch with a delay: the first event starts the timer and later
                        // events join it without restarting it. The delay therefore counts from
                        // the first event, and nothing is dispatched now.
                        if(delayTimer == null)
                            delayTimer = new Timer(AsyncDequeueAndHandleEvents, null, millisecondDelay, Timeout.Infinite);
                        return true;
                    }
                }
            }
            if(admitted)
            {
                // Dispatch runs outside the lock because it calls OnEventHandling and queues
                // thread-pool work.
                DequeueAndHandleEvents();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Enqueue an event into the stage. Blocks until the event can be enqueued. Note that this is a synchronous operation, but
        /// the underlying asynchronous call <see cref="System.Threading.WaitHandle.WaitOne(int)"/> locks.
        /// </summary>
        /// <param name="eventToQueue">the event to enqueue</param>
        /// <param name="millisecondsTimeout">
        /// The amount of time to wait for the transaction to complete, as a number of milliseconds; or, negative one (-1) to block
        /// indefinitely.
        /// </param>
        /// <exception cref="ObjectDisposedException">this instance has been disposed</exception>
        /// <exception cref="TimeoutException">the operation has timed out</exception>
        public void EnqueueBlocking(T eventToQueue, int millisecondsTimeout = -1)
        {
            ThrowIfDisposed();
            if(!TryEnqueue(eventToQueue))
            {
                // The waiter carries the event; when room frees, it is moved into the queue and
                // the waiter is completed.
                WaitingEvent waiter = new WaitingEvent(null, null) {Event = eventToQueue};
                EnqueueWaiter(waiter);
                // A timeout of -1 waits without limit.
                if(!waiter.AsyncWaitHandle.WaitOne(millisecondsTimeout, false))
                {
                    bool removed;
                    lock(lockObject)
                    {
                        // If the waiter is gone, it was admitted after the wait ran out. The event
                        // is then queued and no exception is thrown. waiters is null once
                        // disposed.
                        removed = waiters != null && waiters.Contains(waiter);
                        // Queue has no remove, so the queue is rebuilt without this waiter, in the
                        // same order.
                        if(removed)
                            waiters = new Queue<WaitingEvent>(waiters.Where(w => w != waiter));
                    }
                    if(removed)
                        throw new TimeoutException(String.Format("Timeout while waiting to enqueue an event on stage {0}", GetType()));
                }
            }
        }

        /// <summary>
        /// Begin an operation to enqueue an event into the stage. Blocks until the event can be enqueued. This method returns
        /// immediately. The event is enqueued asynchronously.
        /// </summary>
        /// <param name="eventToQueue">the event to enqueue</param>
        /// <param name="callback">an async call back indicating when the event has been queued</param>
        /// <param name="state">custom state</param>
        /// <returns>an asychronous result</returns>
        /// <exception cref="ObjectDisposedException">this instance has been disposed</exception>
        public IAsyncResult BeginEnqueueBlocking(T eventToQueue, AsyncCallback callback, object state)
        {
            ThrowIfDisposed();
            WaitingEvent waiter = new WaitingEvent(callback, state) {Event = eventToQueue};
            // When admitted at once, the result completes synchronously, and the callback runs on
            // this thread.
            if(TryEnqueue(eventToQueue))
                waiter.SetComplete(null, true);
            else
                EnqueueWaiter(waiter);
            return waiter;
        }

        private void EnqueueWaiter(WaitingEvent waiter)
        {
            List<WaitingEvent> wakeups = null;
            lock(lockObject)
            {
                waiters.Enqueue(waiter);
                // With nothing queued or running, no completion will ever pull waiters in, so up
                // to one batch is admitted here. Like every move from waiters, this skips
                // Admission.
                if(0 == running + eventQueue.Count)
                    wakeups = EnqueueWaitingEvents(Math.Min(waiters.Count, maxBatchSize));
            }
            if(wakeups != null)
            {
                // Waiters are woken after the lock is released, so their callbacks never run under
                // it.
                WakeupWaiters(wakeups, null);
                DequeueAndHandleEvents();
            }
        }

        /// <summary>
        /// Complete an operation to enqueue an event by blocking until the event is enqueued.
        /// </summary>
        /// <param name="asyncResult">the asychronous result from the <see cref="BeginEnqueueBlocking"/> call</param>
        /// <exception cref="ArgumentException">the asychronous result is invalid</exception>
        /// <exception cref="Exception">see the exception thrown from the callback specfied in <see cref="BeginEnqueueBlocking"/></exception>
        public void EndEnqueueBlocking(IAsyncResult asyncResult)
        {
            if(asyncResult == null)
                throw new ArgumentNullException();
            WaitingEvent waiter = asyncResult as WaitingEvent;
            if(waiter == null)
                throw new ArgumentException();
            waiter.EndInvoke();
        }

        /// <summary>
        /// Flush the queue and handlers of all enqueued events.
        /// </summary>
        /// <param name="callback">the flush asynchronous return callback; can be NULL</param>
        /// <param name="state">the flush asynchronous return state; can be NULL</param>
        /// <exception cref="ObjectDisposedException">this instance has been disposed</exception>
        public IAsyncResult BeginFlush(AsyncCallback callback, object state)
        {
            AsyncResult<int> asyncResult = new AsyncResult<int>(callback, state);
            int result;
            lock(lockObject)
            {
                result = running + eventQueue.Count;
                // An idle stage completes synchronously with 0; otherwise the flusher waits for
                // the stage to drain.
                if(result != 0)
                {
                    if(flushers == null)
                        flushers = new List<AsyncResult>();
                    // Adding a flusher also turns on Flushing, which blocks enqueues until the
                    // drain.
                    flushers.Add(asyncResult);
                }
            }
            if(result == 0)
                asyncResult.SetComplete(result, true);
            return asyncResult;
        }

        /// <summary>
        /// Obtain the current approximate number of unhandled events.
        /// </summary>
        /// <param name="completionToken">the result token from <see cref="BeginFlush"/></param>
        /// <returns>the approximate number of unhandled events</returns>
        /// <exception cref="ArgumentNullException"><code>completionToken</code> is <code>null</code></exception>
        /// <exception cref="ArgumentException">
        /// the <code>completionToken</code> does not correspond to the original asynchordnous call
        /// </exception>
        public int EndFlush(IAsyncResult completionToken)
        {
            if(completionToken == null)
                throw new ArgumentNullException("completionToken");
            AsyncResult<int> flusher = completionToken as AsyncResult<int>;
            if(flusher == null)
                throw new ArgumentException("completion token not of type AsyncResult<int>");
            return flusher.EndInvoke();
        }

        /// <summary>
        /// Flush the queue and handlers of all enqueued events. This is done synchronously, however it is implemented asynchronously
        /// because <see cref="System.Threading.WaitHandle.WaitOne(int)"/> calls lock.
        /// </summary>
        /// <returns>the number of unhandled events</returns>
        public int Flush()
        {
            return EndFlush(BeginFlush(null, null));
        }

        /// <summary>
        /// Implements <see cref="IDisposable.Dispose"/>.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cancels an event of type <typeparamref name="T"/> that has not been handled yet.
        /// </summary>
        /// <param name="eventToCancel">the event to cancel</param>
        /// <returns>the number of events that were cancelled</returns>
        public int Cancel(T eventToCancel)
        {
            int count;
            List<WaitingEvent> wakeups;
            lock(lockObject)
            {
                // Removes at most the first equal event, so the count is 0 or 1; an event already
                // handed to a batch is not removed.
                count = eventQueue.Remove(eventToCancel) ? 1 : 0;
                // Each freed slot is refilled from waiters; a count of 0 moves none.
                wakeups = EnqueueWaitingEvents(count);
            }
            if(count > 0)
            {
                OnEventCancelled(eventToCancel);
                WakeupWaiters(wakeups, null);
            }
            return count;
        }

        /// <summary>
        /// Cancel events that have not been handled yet that are associated with the given cancel token.
        /// </summary>
        /// <param name="cancelToken">the cancellation token of events to remove</param>
        /// <returns>the number of events that were removed or flushed</returns>
        public int Cancel(object cancelToken)
        {
            int count;
            List<T> cancelled;
            List<WaitingEvent> wakeups;
            lock(lockObject)
            {
                // Matches are collected before removal so the hooks get exactly the removed
                // events; both steps run under the same lock.
                cancelled = (from e in eventQueue where e.CancelToken.Equals(cancelToken) select e).ToList();
                count = eventQueue.RemoveAll(e => e.CancelToken.Equals(cancelToken));
                wakeups = EnqueueWaitingEvents(count);
            }
            if(count > 0)
            {
                foreach(T e in cancelled)
                    OnEventCancelled(e);
                WakeupWaiters(wakeups, null);
            }
            return count;
        }

        /// <summary>
        /// Performs any work immediately prior to handling an event on the event handler.
        /// </summary>
        /// <param name="e">the event to be handled</param>
        /// <remarks>Note that operations that block for long periods of time should not be performed in this method.</remarks>
        protected virtual void OnEventHandling(T e)
        {
        }

        /// <summary>
        /// Performs any work immediately after handling an event on the event handler.
        /// </summary>
        /// <param name="e">the event that was handled</param>
        /// <remarks>Note that operations that block for long periods of time should not be performed in this method.</remarks>
        protected virtual void OnEventHandled(T e)
        {
        }

        /// <summary>
        /// Performs any work immediately after an event has been cancelled.
        /// </summary>
        /// <param name="e">the event that was cancelled</param>
        /// <remarks>Note that operations that block for long periods of time should not be performed in this method.</remarks>
        protected virtual void OnEventCancelled(T e)
        {
        }

        /// <summary>
        /// Called before queuing an action to determine whether an event can be queue.
        /// </summary>
        /// <param name="eventToQueue">the event being potentially queued</param>
        /// <returns>true iff the event can be queued</returns>
        protected abstract bool Admission(T eventToQueue);

        /// <summary>
        /// Releases unmanaged and optionally managed resources.
        /// </summary>
        /// <param name="disposing">
        /// true if this method is being invoked by the Dispose() method, and false if it is being invoked by
        /// the finalizer
        /// </param>
        /// <remarks>
        /// If disposing equals true, the method releases all resources held by any managed objects that this
        /// instance references. This method invokes the Dispose() method of each referenced object.
        /// </remarks>
        protected virtual void Dispose(bool disposing)
        {
            // The flag is set once, even under concurrent calls, and before cleanup, so other
            // methods already see the stage as disposed. The finalizer path only sets the flag.
            if(Interlocked.CompareExchange(ref disposed, 1, 0) != 0 || !disposing)
                return;
            if(handler != null)
            {
                // Running batches are told to cancel but not awaited.
                handler.Cancel();
                handler = null;
            }
            if(eventQueue != null)
            {
                // Queued events are dropped without OnEventCancelled.
                eventQueue.Clear();
                eventQueue = null;
            }
            if(delayTimer != null)
            {
                delayTimer.Dispose();
                delayTimer = null;
            }
            OperationCanceledException flushException = new OperationCanceledException("Stage disposed.");
            if(waiters != null)
            {
                // Blocked enqueuers and flushers complete with OperationCanceledException.
                WakeupWaiters(waiters, flushException);
                waiters.Clear();
                waiters = null;
            }
            List<AsyncResult> flushersCopy = flushers;
            if(flushersCopy != null)
            {
                WakeupFlushers(flushersCopy, flushException);
                flushersCopy.Clear();
                flushers = null;
            }
        }

        /// <summary>
        /// Throw a <see cref="ObjectDisposedException"/> if this instance has been disposed.
        /// </summary>
        /// <exception cref="ObjectDisposedException">this instance has been disposed</exception>
        protected void ThrowIfDisposed()
        {
            if(disposed != 0)
                throw new ObjectDisposedException(GetType().FullName);
        }

        /// <summary>
        /// Runs on a timer thread.
        /// </summary>
        private void AsyncDequeueAndHandleEvents(object unused)
{
            lock(lockObject)
            {
                // Clearing the field lets the next partial batch start a new timer.
                delayTimer = null;
            }
            DequeueAndHandleEvents();
        }

        private void DequeueAndHandleEvents()
        {
            // Dispatches one batch per free running slot until the limit is reached or the queue
            // is empty.
            while(true)
            {
                List<WaitingEvent> wakeups;
                IEnumerable<T> queuedEvents;
                lock(lockObject)
                {
                    // The disposed check must come before eventQueue is dereferenced.
                    if(disposed != 0 || maxConcurrency <= running || 0 == eventQueue.Count)
                        break;
                    // A batch holds at most maxBatchSize events, in enqueue order.
                    queuedEvents = eventQueue.Take(maxBatchSize).ToList();
                    eventQueue = eventQueue.Skip(maxBatchSize).ToList();
                    // Slots freed by the batch are refilled from waiters at once.
                    wakeups = EnqueueWaitingEvents(queuedEvents.Count());
                    // running is raised under the lock before the hand-off, so a flush sees the
                    // batch as pending.
                    ++running;
                }
                foreach(T e in queuedEvents)
                {
                    // The hooks run on the dispatching thread, which may be the enqueuer's or a
                    // finishing handler's.
                    OnEventHandling(e);
                    e.SetHandling();
                }
                WakeupWaiters(wakeups, null);
                StageAsyncEventHandler<T> eventHandler = handler as StageAsyncEventHandler<T>;
                // Both kinds of handler run on the thread pool, so an enqueuer never runs handler
                // code.
                if(eventHandler != null)
                    ThreadPool.QueueUserWorkItem(delegate(object o)
                    {
                        // The batch travels as the async state, and HandleEventsCompleted reads it
                        // back.
                        Async.BeginExecute(outer => eventHandler.HandleEventsAsync(outer, queuedEvents),
                                HandleEventsCompleted, queuedEvents, null);
                    });
                else
                    ThreadPool.QueueUserWorkItem(HandleEventsWrapper, queuedEvents);
            }
        }

        private List<WaitingEvent> EnqueueWaitingEvents(int count)
        {
            List<WaitingEvent> wakeups = new List<WaitingEvent>();
            // During a flush, waiters are held back so the queue can drain.
            if(!Flushing)
                while(waiters.Count > 0 && wakeups.Count < count)
                {
                    WaitingEvent waiter = waiters.Dequeue();
                    wakeups.Add(waiter);
                    eventQueue.Add(waiter.Event);
                }
            return wakeups;
        }

        private void WakeupWaiters(IEnumerable<WaitingEvent> completions, Exception exception)
        {
            foreach(WaitingEvent waiter in completions)
                waiter.SetComplete(exception, false);
        }

        private void WakeupFlushers(IEnumerable<AsyncResult> flushersToWake, Exception exception)
        {
            foreach(AsyncResult flusher in flushersToWake)
                flusher.SetComplete(exception, false);
        }

        private void HandleEventsWrapper(object state)
        {
            // After dispose the batch is dropped: no hooks run and nothing more is dispatched.
            if(disposed != 0)
                return;
            // Copied because Dispose sets the field to null.
            StageEventHandler<T> eventHandler = handler;
            IEnumerable<T> batch = (IEnumerable<T>)state;
            try
            {
                eventHandler.HandleEvents(batch);
            }
            catch(Exception exception)
            {
                bool fatal = ExceptionUtil.IsFatal(exception);
                Log.ErrorFormat("caught unhandled, {0}fatal exception from event handler: {1}.", fatal ? string.Empty : "non-",
                        exception);
                // A fatal exception is rethrown on a pool thread after the finally block runs.
                if(fatal)
                    throw;
                // A non-fatal failure goes to the stage-wide handler with this stage's type; the
                // batch still counts as handled.
                Action<Type, Exception> exceptionHandler = Util.StageExceptionHandler;
                if(exceptionHandler != null)
                    exceptionHandler(GetType(), exception);
            }
            finally
            {
                // The next batch is dispatched on this thread, whether or not the handler failed.
                if(HandleEventsCompleted(batch))
                    DequeueAndHandleEvents();
            }
        }

        /// <summary>
        /// Invoked when the underlying asynchronous call to <see cref="StageAsyncEventHandler{T}.HandleEventsAsync"/> is complete.
        /// </summary>
        /// <param name="ar">an <see cref="IAsyncResult"/> that represents the status of the asynchronous operation</param>
        private void HandleEventsCompleted(IAsyncResult ar)
        {
            if(ar == null) throw new ArgumentNullException();
            IEnumerable<T> batch = (IEnumerable<T>)ar.AsyncState;
            // The bookkeeping comes before EndExecute, so the running slot is freed even if
            // EndExecute throws; once disposed, EndExecute is not called.
            if(HandleEventsCompleted(batch))
            {
                try
                {
                    Async.EndExecute(ar);
                }
                catch(Exception exception)
                {
                    bool fatal = ExceptionUtil.IsFatal(exception);
                    Log.ErrorFormat("caught unhandled, {0}fatal exception from event handler: {1}.", fatal ? string.Empty : "non-",
                            exception);
                    if(fatal)
                        throw;
                    Action<Type, Exception> exceptionHandler = Util.StageExceptionHandler;
                    if(exceptionHandler != null)
                        exceptionHandler(GetType(), exception);
                }
                DequeueAndHandleEvents();
            }
        }

        private bool HandleEventsCompleted(IEnumerable<T> batch)
        {
            if(0 != disposed)
                return false;
            List<AsyncResult> flushersToWake = null;
            List<WaitingEvent> wakeups = null;
            int waitersCount = 0;
            lock(lockObject)
            {
                --running;
                // The stage has drained: all flushers are released, and up to one batch of waiters
                // is started, since no other completion will do it.
                if(0 == running + eventQueue.Count)
                {
                    flushersToWake = flushers;
                    // flushers must be null before EnqueueWaitingEvents runs, or Flushing would
                    // still hold waiters back.
                    flushers = null;
                    waitersCount = waiters.Count;
                    if(0 != waitersCount)
                        wakeups = EnqueueWaitingEvents(Math.Min(waitersCount, maxBatchSize));
                }
            }
            if(flushersToWake != null)
                foreach(AsyncResult flusher in flushersToWake)
                    flusher.SetComplete(null, false);
            if(wakeups != null)
                WakeupWaiters(wakeups, null);
            // These hooks run after flushers are woken, so a flush can return before the last
            // batch reports IsHandled.
            foreach(T e in batch)
            {
                OnEventHandled(e);
                e.SetHandled();
            }
            // true tells the caller to dispatch more.
            return true;
        }

        /// <summary>
        /// A blocked enqueue; it completes once its event is moved into the queue, or with an
        /// exception on dispose.
        /// </summary>
        private class WaitingEvent
            : AsyncResult
        {
            public WaitingEvent(AsyncCallback callback, object state)
                : base(callback, state)
            {
            }

            /// <summary>
            /// The event being waited upon.
            /// </summary>
            /// <value>the event being waited upon.</value>
            public T Event { get; set; }
        }
    }
}
