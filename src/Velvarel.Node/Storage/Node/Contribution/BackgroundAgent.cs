/*
 * Drives a subclass's background workers from one System.Threading.Timer. Start asks the subclass
 * for its workers and starts the timer. On each tick, an asynchronous session starts for every
 * worker that the subclass says needs one and that has none running. One guard object protects the
 * timer reference and the set of running workers, so Stop, a tick and a session's end see the same
 * state. Stop and Dispose only end the timer; sessions already under way run to their end.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.Log;

namespace Velvarel.Storage.Node.Contribution
{
    /// <summary>
    /// Runs a set of background workers in sessions: after a start delay and then once per session interval,
    /// each worker that needs a session and has none running gets one.
    /// </summary>
    internal abstract class BackgroundAgent : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(BackgroundAgent));

        private readonly TimeSpan startDelay;
        private readonly TimeSpan sessionInterval;
        private readonly object guard = new object();
        /// <summary>
        /// Workers with a session under way. A worker is added before its session starts and
        /// removed in EndSession whatever the outcome, so at most one session per worker runs at a
        /// time.
        /// </summary>
        private readonly HashSet<IBackgroundWorker> running = new HashSet<IBackgroundWorker>();
        private ICollection<IBackgroundWorker> workers;
        private Timer timer;

        protected BackgroundAgent(int startDelaySeconds, int sessionIntervalSeconds)
        {
            startDelay = TimeSpan.FromSeconds(startDelaySeconds);
            sessionInterval = TimeSpan.FromSeconds(sessionIntervalSeconds);
        }

        public void Start()
        {
            lock (guard)
            {
                // Workers are set before the timer exists, because RunSessions reads them without
                // a null check.
                workers = InitializeWorkers();
                timer = new Timer(RunSessions, null, startDelay, sessionInterval);
            }
        }

        public void Stop()
        {
            lock (guard)
            {
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Stop();
            }
        }

        protected abstract ICollection<IBackgroundWorker> InitializeWorkers();

        protected abstract bool SessionRequired(IBackgroundWorker worker);

        private void RunSessions(object state)
        {
            foreach (var worker in workers)
            {
                lock (guard)
                {
                    // A null timer means Stop has run; checking it under the lock stops a tick
                    // that races Stop from starting new sessions.
                    if (timer == null || running.Contains(worker) || !SessionRequired(worker))
                    {
                        continue;
                    }

                    running.Add(worker);
                }

                var sessionWorker = worker;
                Async.BeginExecute(sessionWorker.BeginExecute, result => EndSession(sessionWorker, result));
            }
        }

        private void EndSession(IBackgroundWorker worker, IAsyncResult result)
        {
            try
            {
                Async.EndExecute(result);
            }
            catch (Exception e)
            {
                // Fatal exceptions are rethrown; any other failure is logged and swallowed, and
                // the finally block still frees the worker for later ticks.
                if (e.IsFatal())
                {
                    throw;
                }

                Log.ErrorWithException(e, "background session of {0} failed.", worker.GetType().Name);
            }
            finally
            {
                lock (guard)
                {
                    running.Remove(worker);
                }
            }
        }
    }
}
