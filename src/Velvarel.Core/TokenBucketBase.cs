using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Velvarel.Core.Asynchronous;

namespace Velvarel.Core
{
    /// <summary>
    /// A token bucket: tokens accrue at a rate up to a capacity and consumers wait for them in line. Subclasses decide
    /// how many tokens the consumer at the head of the line is granted. Disposing it releases the waiting consumers with
    /// all they asked for.
    /// </summary>
    public abstract class TokenBucketBase : IDisposable
    {
        /// <summary>
        /// The timer period while consumers wait. It also sets the two-tick floor of Capacity.
        /// </summary>
        private const int TickMilliseconds = 10;

        private readonly object lockObject = new object();
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        private readonly Queue<Consumer> waiters = new Queue<Consumer>();
        private readonly long burstSize;
        private readonly Timer timer;
        private long tokensPerSecond;
        /// <summary>
        /// Drops below zero when Grant grants more than is held. Later refills pay that debt back
        /// first.
        /// </summary>
        private double tokens;
        /// <summary>
        /// Stopwatch seconds at the last Refill. It starts at 0, so the first refill counts from
        /// construction, capped by Capacity.
        /// </summary>
        private double lastRefill;
        private bool ticking;
        private bool disposed;

        /// <param name="tokensPerSecond">the rate tokens accrue at</param>
        /// <param name="burstSize">the most tokens that accrue while unused; 0 for a second's worth</param>
        protected TokenBucketBase(long tokensPerSecond, long burstSize)
        {
            this.tokensPerSecond = tokensPerSecond;
            this.burstSize = burstSize;
            timer = new Timer(unused => Serve(null), null, Timeout.Infinite, Timeout.Infinite);
        }

        public long TokensPerSecond
        {
            get { return tokensPerSecond; }
        }

        /// <summary>The number of consumers waiting for tokens.</summary>
        public int WaitCount
        {
            get
            {
                lock (lockObject)
                {
                    return waiters.Count;
                }
            }
        }

        /// <summary>The most tokens the bucket holds: the burst size, but never less than accrue in two ticks, so that late ticks lose none.</summary>
        protected long Capacity
        {
            // Rate 100000 with burst 500 gives max(500, 2000) = 2000. Burst 0 at rate 100000 gives
            // max(100000, 2000) = 100000.
            get { return Math.Max(burstSize > 0 ? burstSize : tokensPerSecond, tokensPerSecond * 2 * TickMilliseconds / 1000); }
        }

        public void UpdateRate(long newTokensPerSecond)
        {
            lock (lockObject)
            {
                // Time so far accrues at the old rate before the switch.
                Refill();
                tokensPerSecond = newTokensPerSecond;
            }
        }

        /// <summary>
        /// The result may already be complete on return, when tokens are on hand or the bucket is
        /// disposed.
        /// </summary>
        public IAsyncResult BeginConsume(int count, AsyncCallback callback, object state)
        {
            var consumer = new Consumer(count, callback, state);
            Serve(consumer);
            return consumer;
        }

        /// <returns>the number of tokens granted, at most the count asked for</returns>
        public int EndConsume(IAsyncResult asyncResult)
        {
            return AsyncResult<int>.EndInvoke(asyncResult);
        }

        public void Dispose()
        {
            List<Consumer> released;
            lock (lockObject)
            {
                // Set under the lock, so a Serve racing this call grants new arrivals at once
                // instead of queuing them.
                disposed = true;
                released = new List<Consumer>(waiters);
                waiters.Clear();
            }

            // Consumers complete outside the lock, so their callbacks cannot hold it up.
            timer.Dispose();
            foreach (var consumer in released)
            {
                consumer.SetComplete(consumer.Count, false);
            }
        }

        /// <summary>
        /// The number of tokens to grant now to the consumer at the head of the line, or 0 to keep it waiting.
        /// </summary>
        /// <param name="count">the number of tokens the consumer asked for</param>
        /// <param name="available">the tokens in the bucket</param>
        /// <param name="waitCount">the number of consumers waiting, the head included</param>
        protected abstract int Grant(int count, double available, int waitCount);

        private void Serve(Consumer arriving)
        {
            var granted = new List<KeyValuePair<Consumer, int>>();
            lock (lockObject)
            {
                // A null arriving comes from a timer tick, which only serves the line.
                if (arriving != null)
                {
                    if (disposed)
                    {
                        granted.Add(new KeyValuePair<Consumer, int>(arriving, arriving.Count));
                    }
                    else
                    {
                        waiters.Enqueue(arriving);
                    }
                }

                Refill();
                // Strict order: while Grant keeps the head waiting, every consumer behind it waits
                // too.
                while (waiters.Count > 0)
                {
                    var head = waiters.Peek();
                    var grant = Grant(head.Count, tokens, waiters.Count);
                    if (grant <= 0)
                    {
                        break;
                    }

                    tokens -= grant;
                    waiters.Dequeue();
                    granted.Add(new KeyValuePair<Consumer, int>(head, grant));
                }

                // tick only while consumers wait
                if (!disposed && ticking != (waiters.Count > 0))
                {
                    // The timer changes only on a switch between waiting and idle. The timer is
                    // disposed after Dispose, so it is left alone then.
                    ticking = !ticking;
                    var period = ticking ? TickMilliseconds : Timeout.Infinite;
                    timer.Change(period, period);
                }
            }

            foreach (var pair in granted)
            {
                // Runs outside the lock, so callbacks may call BeginConsume again. The second
                // argument is true only for the consumer that arrived on this call.
                pair.Key.SetComplete(pair.Value, pair.Key == arriving);
            }
        }

        private void Refill()
        {
            var now = stopwatch.Elapsed.TotalSeconds;
            // Rate 1000 with 0.25 s since the last refill adds 250 tokens, capped at Capacity.
            tokens = Math.Min(Capacity, tokens + (now - lastRefill) * tokensPerSecond);
            lastRefill = now;
        }

        private sealed class Consumer : AsyncResult<int>
        {
            public Consumer(int count, AsyncCallback callback, object state)
                : base(callback, state)
            {
                Count = count;
            }

            public int Count { get; private set; }
        }
    }
}
