using System;
using System.IO;
using Velvarel.Core.IO;

namespace Velvarel.Core.Seda
{
    /// <summary>
    /// A stage whose handlers move bytes at a rate limited by a shared throttle.
    /// </summary>
    public interface IRateLimitedStage
    {
        string HandlerName { get; }

        Type HandlerType { get; }

        /// <summary>
        /// These counts are read without the stage's lock, so they are only snapshots.
        /// </summary>
        int Queued { get; }

        int Waiters { get; }

        /// <summary>The most events the queue admits; 0 for no limit.</summary>
        int MaxQueued { get; }

        /// <summary>The most bytes the queue admits; 0 for no limit.</summary>
        long MaxQueueSize { get; }

        long QueuedSize { get; }

        int MaxConcurrency { get; }

        int RunningEventHandlers { get; }

        /// <summary>The throttle's rate in bytes per second; 0 when unthrottled.</summary>
        long MaxRate { get; }

        /// <summary>The bytes per second moved through the stage's streams and copy methods.</summary>
        RateCounter Rate { get; }

        /// <summary>The throttle the stage's streams and copy methods consume from; null for none.</summary>
        FairTokenBucket Throttle { get; set; }

        /// <summary>
        /// The stream moves bytes through Rate and Throttle as well as the wrapped stream.
        /// </summary>
        Stream CreateThrottledStream(Stream stream, bool closeStream);

        /// <summary>
        /// Creates a copy method that counts the bytes into <see cref="Rate"/>, reports the total copied so far to
        /// <paramref name="progress"/> (may be null) and, when <paramref name="throttle"/> is set, consumes them from
        /// <see cref="Throttle"/>.
        /// </summary>
        /// <param name="bufferSize">the size of the copy buffer; 0 for the default</param>
        IAsyncCopyMethod CreateCopyMethod(int bufferSize, Action<long> progress, bool throttle);

        /// <summary>
        /// With MaxConcurrency above 1, handlers call these concurrently, so implementations must
        /// be atomic.
        /// </summary>
        void IncrementSucceededCount();

        void IncrementCancelledCount();

        void IncrementFailedCount();
    }
}
