/*
 * Tests the iterator-based asynchronous helper. Each step yields an IAsyncResult begun with
 * outer.Callback; after the yield, the iterator takes the finished result with DequeueAsyncResult
 * and ends it. Steps nests two child executions of Double. Fail and CallFail show that an
 * exception thrown in a child iterator is rethrown by the parent's EndExecute and then by the
 * synchronous Execute. The last test checks that BeginExecute's callback receives the same
 * IAsyncResult that BeginExecute returned.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Velvarel.Core.Asynchronous;
using Xunit;

namespace Velvarel.Tests
{
    public class AsyncTests
    {
        private static IEnumerator<IAsyncResult> Double(Async<int> outer, int value)
        {
            yield return AsyncSleep.BeginSleep(10, outer.Callback);
            AsyncSleep.EndSleep(outer.DequeueAsyncResult());
            // Setting Return is how an Async<int> iterator gives its result; EndExecute and
            // Execute hand it back to the caller.
            outer.Return = value * 2;
        }

        private static IEnumerator<IAsyncResult> Fail(Async outer)
        {
            yield return AsyncSleep.BeginSleep(10, outer.Callback);
            AsyncSleep.EndSleep(outer.DequeueAsyncResult());
            throw new InvalidOperationException("step failed");
        }

        private static IEnumerator<IAsyncResult> Steps(Async<int> outer, List<string> log)
        {
            log.Add("start");
            // Double(5) gives 10, which the second step doubles again to 20, the value the test
            // expects.
            yield return Async<int>.BeginExecute(x => Double(x, 5), outer);
            var first = Async<int>.EndExecute(outer.DequeueAsyncResult());
            log.Add("first " + first);
            yield return Async<int>.BeginExecute(x => Double(x, first), outer);
            outer.Return = Async<int>.EndExecute(outer.DequeueAsyncResult());
            log.Add("done");
        }

        private static IEnumerator<IAsyncResult> CallFail(Async outer)
        {
            yield return Async.BeginExecute(Fail, outer);
            Async.EndExecute(outer.DequeueAsyncResult());
        }

        [Fact]
        public void IteratorRunsItsStepsInOrder()
        {
            var log = new List<string>();
            var result = Async<int>.Execute(x => Steps(x, log));
            Assert.Equal(20, result);
            Assert.Equal(new[] { "start", "first 10", "done" }, log);
        }

        [Fact]
        public void ExceptionOfAStepReachesTheCaller()
        {
            var ex = Assert.Throws<InvalidOperationException>(() => Async.Execute(CallFail));
            Assert.Equal("step failed", ex.Message);
        }

        [Fact]
        public void BeginExecuteCallsBackWhenDone()
        {
            IAsyncResult completed = null;
            var called = new ManualResetEvent(false);
            var result = Async<int>.BeginExecute(x => Double(x, 21), r => { completed = r; called.Set(); });
            Assert.Equal(42, Async<int>.EndExecute(result));
            // The callback may run on another thread, so the test waits up to five seconds for it
            // before checking that it saw the same result object.
            Assert.True(called.WaitOne(5000));
            Assert.Same(result, completed);
        }
    }
}
