/*
 * Wraps a stream so that each read and write can time out. The synchronous Read and Write run
 * through the Begin/End pair, so both styles share one mechanism. Each Begin first checks the
 * timedOut flag. Watch then starts the underlying operation together with a one-shot timer. If the
 * timer fires before the operation's completion callback, it sets timedOut and calls the supplied
 * callback with state and true. The matching End then rewraps any exception from the underlying
 * stream as IOTimeoutException.
 */
using System;
using System.IO;
using System.Threading;

namespace Velvarel.Core.IO
{
    /// <summary>
    /// A stream whose reads and writes time out: when one takes longer than <see cref="ReadTimeout"/> or
    /// <see cref="WriteTimeout"/>, the callback is called with its state (to abort the transfer) and the
    /// operation ends with an <see cref="IOTimeoutException"/>.
    /// </summary>
    public class TimeoutStream : DelegatingStream
    {
        private readonly WaitOrTimerCallback callback;
        private readonly object state;
        /// <summary>
        /// Timeout.Infinite makes Watch skip the timer entirely; any other value is passed to Timer
        /// as a due time in milliseconds.
        /// </summary>
        private int readTimeout = Timeout.Infinite;
        private int writeTimeout = Timeout.Infinite;
        /// <summary>
        /// Set on a timer thread and read on callers' threads, hence volatile; nothing resets it,
        /// so one timeout fails every later Begin on this stream.
        /// </summary>
        private volatile bool timedOut;

        public TimeoutStream(Stream stream, WaitOrTimerCallback callback, object state)
            : base(stream, true)
        {
            this.callback = callback;
            this.state = state;
        }

        public override bool CanTimeout
        {
            get { return true; }
        }

        public override int ReadTimeout
        {
            get { return readTimeout; }
            set { readTimeout = value; }
        }

        public override int WriteTimeout
        {
            get { return writeTimeout; }
            set { writeTimeout = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Going through BeginRead/EndRead gives synchronous reads the same timer and the same
            // exception mapping as asynchronous ones.
            return EndRead(BeginRead(buffer, offset, count, null, null));
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            EndWrite(BeginWrite(buffer, offset, count, null, null));
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback asyncCallback, object asyncState)
        {
            ThrowIfTimedOut();
            return Watch(readTimeout, asyncCallback, watched => base.BeginRead(buffer, offset, count, watched, asyncState));
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            // The filter rewraps only once a timeout has fired; until then, failures propagate
            // unchanged.
            try
            {
                return base.EndRead(asyncResult);
            }
            catch (Exception ex) when (timedOut)
            {
                throw new IOTimeoutException("The read operation timed out.", ex);
            }
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback asyncCallback, object asyncState)
        {
            ThrowIfTimedOut();
            return Watch(writeTimeout, asyncCallback, watched => base.BeginWrite(buffer, offset, count, watched, asyncState));
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            try
            {
                base.EndWrite(asyncResult);
            }
            catch (Exception ex) when (timedOut)
            {
                throw new IOTimeoutException("The write operation timed out.", ex);
            }
        }

        private void ThrowIfTimedOut()
        {
            if (timedOut)
                throw new IOTimeoutException("A previous operation on the stream timed out.", null);
        }

        // Starts the operation with a timer that calls the timeout callback unless the operation completes first.
        private IAsyncResult Watch(int timeout, AsyncCallback asyncCallback, Func<AsyncCallback, IAsyncResult> begin)
        {
            // Without a timeout, the caller's callback goes straight to the underlying stream.
            if (timeout == Timeout.Infinite)
                return begin(asyncCallback);

            // 1 while the operation is outstanding; the timer acts only if its exchange still sees
            // 1, so a completion that already ran suppresses the timeout.
            int pending = 1;
            var timer = new Timer(
                unused =>
                {
                    if (Interlocked.Exchange(ref pending, 0) == 1)
                    {
                        timedOut = true;
                        callback(state, true);
                    }
                },
                null,
                timeout,
                Timeout.Infinite);

            try
            {
                // The wrapped callback disarms the timer and disposes it before forwarding to the
                // caller's callback, if there is one.
                return begin(
                    asyncResult =>
                    {
                        Interlocked.Exchange(ref pending, 0);
                        timer.Dispose();
                        if (asyncCallback != null)
                            asyncCallback(asyncResult);
                    });
            }
            catch
            {
                // If starting the operation throws, the wrapped callback may never run, so the
                // timer is disposed here to keep it from later marking the stream timed out.
                timer.Dispose();
                throw;
            }
        }
    }
}
