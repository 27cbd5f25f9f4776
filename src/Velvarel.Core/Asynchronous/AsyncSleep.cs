#region Using Directives

using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

#endregion

namespace Velvarel.Core.Asynchronous
{
    /// <summary>
    /// The async sleep.
    /// </summary>
    [DebuggerStepThrough]
    public sealed class AsyncSleep : AsyncResult, IDisposable
    {
        #region Fields

        /// <summary>
        /// The timer.
        /// </summary>
        private readonly Timer timer;

        #endregion Fields

        /// <summary>
        /// The async sleep.
        /// </summary>
        /// <param name="millisecondTimeout">
        /// The millisecond Timeout.
        /// </param>
        /// <param name="callback">
        /// The callback.
        /// </param>
        /// <param name="state">
        /// The state.
        /// </param>
        private AsyncSleep(int millisecondTimeout, AsyncCallback callback, object state)
            : base(callback, state)
        {
            // Timeout.Infinite creates no timer, so the sleep completes only if something else
            // calls SetComplete.
            if (millisecondTimeout != Timeout.Infinite)
            {
                // One-shot timer: the period is Infinite. WakeUp runs on a timer thread, so
                // completion is reported as asynchronous.
                this.timer = new Timer(this.WakeUp, null, millisecondTimeout, Timeout.Infinite);
            }
        }

        #region Public Methods

        /// <summary>
        /// The begin sleep.
        /// </summary>
        /// <param name="millisecondTimeout">
        /// The millisecond Timeout.
        /// </param>
        /// <param name="callback">
        /// The callback.
        /// </param>
        /// <param name="state">
        /// The state.
        /// </param>
        /// <returns>
        /// The <see cref="IAsyncResult"/>.
        /// </returns>
        public static IAsyncResult BeginSleep(int millisecondTimeout, AsyncCallback callback, object state = null)
        {
            return new AsyncSleep(millisecondTimeout, callback, state);
        }

        /// <summary>
        /// The end sleep.
        /// </summary>
        /// <param name="result">
        /// The result.
        /// </param>
        public static void EndSleep(IAsyncResult result)
        {
            // The timer is released only after the wait has ended. The cast throws
            // InvalidCastException for a result not made by BeginSleep.
            EndInvoke(result);
            ((AsyncSleep)result).Dispose();
        }

        /// <summary>
        /// The dispose.
        /// </summary>
        public void Dispose()
        {
            // Nothing to release when the sleep was infinite.
            if (this.timer != null)
            {
                this.timer.Dispose();
            }
        }

        #endregion Public Methods

        #region Non-Public Methods

        /// <summary>
        /// The wake up.
        /// </summary>
        /// <param name="unused">
        /// The unused.
        /// </param>
        private void WakeUp(object unused)
        {
            this.SetComplete(null, false);
        }

        #endregion Non-Public Methods
    }
}
