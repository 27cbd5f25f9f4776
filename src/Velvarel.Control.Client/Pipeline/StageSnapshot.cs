using System;
using log4net;
using Velvarel.Core.Seda;
using Velvarel.Core;

namespace Velvarel.Control.Client.Pipeline
{
    /// <summary>
    /// A snapshot of stage statistics.
    /// </summary>
    public class StageSnapshot
    {
        internal static readonly ILog Log = LogManager.GetLogger(typeof(StageSnapshot));

        /// <summary>
        /// Gets the name of the stage.
        /// </summary>
        /// <value>
        /// The name of the stage.
        /// </value>
        public string Name { get; private set; }
        /// <summary>
        /// Gets the type of the stage handler.
        /// </summary>
        /// <value>
        /// The type of the stage handler.
        /// </value>
        public Type HandlerType { get; private set; }
        /// <summary>
        /// Gets the maximum count of queued events.
        /// </summary>
        /// <value>
        /// The maximum count of queued events.
        /// </value>
        public int MaxQueueCount { get; private set; }
        /// <summary>
        /// Gets the maximum size of queued events.
        /// </summary>
        /// <value>
        /// The maximum size of queued events.
        /// </value>
        public long MaxQueueSize { get; private set; }
        /// <summary>
        /// Gets the current count of queued events.
        /// </summary>
        /// <value>
        /// The current count of queued events.
        /// </value>
        public long CurrentQueueCount { get; private set; }
        /// <summary>
        /// Gets the current size of queued events.
        /// </summary>
        /// <value>
        /// The size of the current queued events.
        /// </value>
        public long CurrentQueueSize { get; private set; }
        /// <summary>
        /// Gets the maximum count of running events.
        /// </summary>
        /// <value>
        /// The maximum count of running events.
        /// </value>
        public int MaxRunningCount { get; private set; }
        /// <summary>
        /// Gets the current count of running events.
        /// </summary>
        /// <value>
        /// The current count of running events.
        /// </value>
        public int CurrentRunningCount { get; private set; }
        /// <summary>
        /// Gets the maximum rate.
        /// </summary>
        /// <value>
        /// The maximum rate.
        /// </value>
        public long MaxRate { get; private set; }
        /// <summary>
        /// Gets the current rate.
        /// </summary>
        /// <value>
        /// The current rate.
        /// </value>
        public double CurrentRate { get; private set; }
        /// <summary>
        /// Gets the peak rate.
        /// </summary>
        /// <value>
        /// The peak rate.
        /// </value>
        public double PeakRate { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance's queue is empty.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is empty; otherwise, <c>false</c>.
        /// </value>
        public bool IsEmpty
        {
            // CurrentQueueCount already includes waiters, so empty means nothing queued, nobody
            // waiting to enqueue and nothing running.
            get { return CurrentQueueCount == 0 && CurrentRunningCount == 0; }
        }

        /// <summary>
        /// Creates a <see cref="StageSnapshot"/> from the specified stage.
        /// </summary>
        /// <param name="stage">The stage.</param>
        /// <returns></returns>
        public static StageSnapshot Create(IRateLimitedStage stage)
        {
            // The queue count adds enqueue waiters to queued events; for example, 3 queued and 2
            // waiters show as 5.
            StageSnapshot snapshot = new StageSnapshot
            {
                Name = stage.HandlerName,
                HandlerType = stage.HandlerType,
                MaxQueueCount = stage.MaxQueued,
                MaxQueueSize = stage.MaxQueueSize,
                CurrentQueueCount = stage.Queued + stage.Waiters,
                CurrentQueueSize = stage.QueuedSize,
                MaxRunningCount = stage.MaxConcurrency,
                CurrentRunningCount = stage.RunningEventHandlers,
                MaxRate = stage.MaxRate,
                CurrentRate = stage.Rate.Current,
                PeakRate = stage.Rate.Peak
            };

            // Taking a snapshot resets the stage's peak rate, so PeakRate covers only the span
            // since the previous snapshot. Two back-to-back calls see different peaks.
            stage.Rate.ResetPeak();

            return snapshot;
        }

        /// <summary>
        /// Formats this instance's properties as a string to be used in tabular stats format with static headers.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <returns></returns>
        public string ToStringColumns(string format)
        {
            // Idle stages print "0" and blank cells, but all seven arguments are always passed so
            // the columns stay aligned with the static headers.
            var sCurrentSize = "0";
            var sMaxSize = string.Empty;

            var sCurrentRate = string.Empty;
            var sMaxRate = string.Empty;

            //Intuitively, if there's queued count or size then we want to show them
            //but if this is a debug log then we'll show them always to diagnose any
            //queueing bottlenecks
            if (Log.IsDebugEnabled ||
                CurrentQueueCount > 0 ||
                CurrentQueueSize > 0)
            {
                sCurrentSize = Util.GetSizeString(CurrentQueueSize);

                // A byte limit is preferred. When the queue holds no bytes and debug is off, the
                // count limit is shown instead, or nothing if there is no count limit. With no
                // limit of either kind it reads "unlimited".
                if (MaxQueueSize > 0)
                {
                    if (Log.IsDebugEnabled || CurrentQueueSize > 0)
                    {
                        sMaxSize = Util.GetSizeString(MaxQueueSize);
                    }
                    else if (MaxQueueCount > 0)
                    {
                        sMaxSize = MaxQueueCount.ToString();
                    }
                }
                else if (MaxQueueCount > 0)
                {
                    sMaxSize = MaxQueueCount.ToString();
                }
                else
                {
                    sMaxSize = "unlimited";
                }
            }

            // Rates are shown only when something is running at a nonzero rate, or always under
            // debug. A MaxRate of zero or less reads as "unlimited".
            if (Log.IsDebugEnabled || (CurrentRunningCount > 0 && CurrentRate > 0))
            {
                sCurrentRate = Util.GetThroughputString(CurrentRate);

                if (MaxRate > 0)
                {
                    sMaxRate = Util.GetThroughputString(MaxRate);
                }
                else
                {
                    sMaxRate = "unlimited";
                }
            }

            // Placeholders: {0} queue count, {1} current size, {2} max size, {3} running, {4} max
            // running, {5} current rate, {6} max rate.
            return string.Format(format, CurrentQueueCount, sCurrentSize, sMaxSize, CurrentRunningCount, MaxRunningCount, sCurrentRate, sMaxRate);
        }
    }
}
