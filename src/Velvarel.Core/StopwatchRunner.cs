/*
 * Times a using block: the constructor resets and starts the caller's stopwatch and Dispose stops
 * it, so Elapsed covers that block.
 */
using System;
using System.Diagnostics;

namespace Velvarel.Core
{
    public sealed class StopwatchRunner : IDisposable
    {
        private readonly Stopwatch watch;

        public StopwatchRunner(Stopwatch watch)
        {
            this.watch = watch;
            this.watch.Reset();
            this.watch.Start();
        }

        public void Dispose()
        {
            watch.Stop();
        }
    }
}
