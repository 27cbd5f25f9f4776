using System;
using System.Threading;

namespace Velvarel.Core
{
    /// <summary>
    /// Runs a slow step of a service's start or stop while telling the caller that it is still working.
    /// </summary>
    public static class ServiceUtil
    {
        /// <summary>
        /// This is both the progress period and the step of the timeout check, because the deadline
        /// is only tested when a join of this length expires.
        /// </summary>
        private const int ProgressInterval = 5000;

        /// <summary>
        /// Runs <paramref name="action"/> on another thread, calls <paramref name="progress"/> every few seconds
        /// until it ends, and rethrows what it threw. Throws <see cref="TimeoutException"/> after
        /// <paramref name="timeout"/> milliseconds (infinite by default).
        /// </summary>
        public static void PerformServiceAction(Action<object> action, object state, Action progress, int timeout = Timeout.Infinite)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    action(state);
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            // The thread runs in the background, so a worker that is still running does not keep
            // the process alive.
            thread.IsBackground = true;
            thread.Start();

            DateTime deadline = timeout == Timeout.Infinite ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(timeout);
            // Join returns true even when the action threw, because the worker catches every
            // exception and stores it in error.
            while (!thread.Join(ProgressInterval))
            {
                // With a timeout of 1000 the exception comes after about 5000 ms, at the first
                // join that expires. Progress is not called once the deadline has passed.
                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException("Service action did not complete in " + timeout + " ms.");
                }
                if (progress != null)
                {
                    progress();
                }
            }
            if (error != null)
            {
                // The error is rethrown on the caller's thread. Since `throw error` starts a new
                // stack trace here, PreserveStackTrace is called first.
                ExceptionUtil.PreserveStackTrace(error);
                throw error;
            }
        }
    }
}
