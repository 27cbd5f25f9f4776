/*
 * Gives a stage's handlers streams and copy loops that count the bytes they move into one shared
 * RateCounter and, when a FairTokenBucket is set, draw tokens from it before moving bytes. A
 * throttled stream takes the bucket set when it is created, while a copy loop reads Throttle again
 * before each chunk. Queue admission limits by event count only, with 0 meaning no limit. Handlers
 * report outcomes through counters that are updated atomically and shown by ToString.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.IO;

namespace Velvarel.Core.Seda
{
    /// <summary>
    /// A stage whose handlers move bytes through streams and copy methods that share the stage's throttle and measure its
    /// rate.
    /// </summary>
    /// <typeparam name="T">the type of event handled by this stage</typeparam>
    public class RateLimitedStage<T> : Stage<T>, IRateLimitedStage
        where T : Event
    {
        private const int DefaultCopyBufferSize = 64 * 1024;
        private readonly Type handlerType;
        private long succeededCount;
        private long cancelledCount;
        private long failedCount;

        public RateLimitedStage(StageEventHandler<T> handler)
            : base(handler)
        {
            // The runtime type is kept, so HandlerName is the name of the concrete handler
            // subclass.
            handlerType = handler.GetType();
            Rate = new RateCounter();
        }

        public string HandlerName
        {
            get { return handlerType.Name; }
        }

        public Type HandlerType
        {
            get { return handlerType; }
        }

        public int MaxQueued { get; set; }

        /// <summary>Always 0: this stage limits its queue by count only.</summary>
        public long MaxQueueSize
        {
            get { return 0; }
        }

        public long QueuedSize
        {
            get { return 0; }
        }

        public long MaxRate
        {
            get
            {
                // Copied to a local so that a concurrent change to Throttle between the null check
                // and the read cannot be seen half-way.
                var throttle = Throttle;
                return throttle == null ? 0 : throttle.TokensPerSecond;
            }
        }

        public RateCounter Rate { get; private set; }

        public FairTokenBucket Throttle { get; set; }

        public Stream CreateThrottledStream(Stream stream, bool closeStream)
        {
            // The metering wrapper sits directly around the caller's stream, so Rate counts the
            // bytes that reach or leave that stream; closeStream is handed to that wrapper.
            return ThrottledStream.FromThrottle(new MeteredStream(stream, closeStream, Rate), Throttle, true);
        }

        public IAsyncCopyMethod CreateCopyMethod(int bufferSize, Action<long> progress, bool throttle)
        {
            // A size of 0 or less uses the 64 KiB default.
            return new CopyMethod(this, bufferSize > 0 ? bufferSize : DefaultCopyBufferSize, progress, throttle);
        }

        public void IncrementSucceededCount()
        {
            Interlocked.Increment(ref succeededCount);
        }

        public void IncrementCancelledCount()
        {
            Interlocked.Increment(ref cancelledCount);
        }

        public void IncrementFailedCount()
        {
            Interlocked.Increment(ref failedCount);
        }

        public override string ToString()
        {
            return string.Format("{0}: {1} succeeded, {2} cancelled, {3} failed", HandlerName,
                Interlocked.Read(ref succeededCount), Interlocked.Read(ref cancelledCount), Interlocked.Read(ref failedCount));
        }

        protected override bool Admission(T eventToQueue)
        {
            // With MaxQueued 10, events are admitted while 0 to 9 are queued; with 0, every event
            // is admitted.
            return MaxQueued == 0 || Queued < MaxQueued;
        }

        // Counts the bytes read or written into the stage's rate.
        private sealed class MeteredStream : DelegatingStream
        {
            private readonly RateCounter rate;

            public MeteredStream(Stream stream, bool closeStream, RateCounter rate)
                : base(stream, closeStream)
            {
                this.rate = rate;
            }

            /// <summary>
            /// The count returned is added, so a read at end of stream adds 0.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                var read = base.Read(buffer, offset, count);
                rate.Add(read);
                return read;
            }

            public override int EndRead(IAsyncResult asyncResult)
            {
                var read = base.EndRead(asyncResult);
                rate.Add(read);
                return read;
            }

            /// <summary>
            /// A synchronous write is counted after it completes, with the full requested count.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                base.Write(buffer, offset, count);
                rate.Add(count);
            }

            public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
            {
                // An asynchronous write is counted when it is started, before its completion is
                // known.
                rate.Add(count);
                return base.BeginWrite(buffer, offset, count, callback, state);
            }
        }

        /// <summary>
        /// An iterator run by an Async&lt;long&gt; runner: each yield hands over a started
        /// operation, the runner resumes the iterator through Callback, and DequeueAsyncResult
        /// supplies the result used to end that operation.
        /// </summary>
        private sealed class CopyMethod : IAsyncCopyMethod
        {
            private readonly RateLimitedStage<T> stage;
            private readonly int bufferSize;
            private readonly Action<long> progress;
            private readonly bool throttle;

            public CopyMethod(RateLimitedStage<T> stage, int bufferSize, Action<long> progress, bool throttle)
            {
                this.stage = stage;
                this.bufferSize = bufferSize;
                this.progress = progress;
                this.throttle = throttle;
            }

            public IEnumerator<IAsyncResult> Run(Async<long> methodRunner, Stream source, Stream destination)
            {
                var buffer = new byte[bufferSize];
                long total = 0;
                while (true)
                {
                    var count = buffer.Length;
                    // Read again on every chunk, so a throttle set or cleared during a copy
                    // applies from the next chunk; when throttle is false no bucket is used.
                    var bucket = throttle ? stage.Throttle : null;
                    if (bucket != null)
                    {
                        yield return bucket.BeginConsume(count, methodRunner.Callback, null);
                        // The number returned becomes the read size: with a 64 KiB buffer and
                        // 16384 returned, at most 16384 bytes are read this round.
                        count = bucket.EndConsume(methodRunner.DequeueAsyncResult());
                    }

                    yield return source.BeginRead(buffer, 0, count, methodRunner.Callback, null);
                    var read = source.EndRead(methodRunner.DequeueAsyncResult());
                    // A read of 0 marks the end of the source and ends the loop without writing.
                    if (read <= 0)
                    {
                        break;
                    }

                    yield return destination.BeginWrite(buffer, 0, read, methodRunner.Callback, null);
                    destination.EndWrite(methodRunner.DequeueAsyncResult());

                    total += read;
                    // Counted here because source and destination may be plain streams rather than
                    // metered ones.
                    stage.Rate.Add(read);
                    if (progress != null)
                    {
                        // Receives the running total, so three full 64 KiB chunks report 65536,
                        // 131072 and 196608.
                        progress(total);
                    }
                }

                // An empty source returns 0 and never calls progress.
                methodRunner.Return = total;
            }
        }
    }
}
