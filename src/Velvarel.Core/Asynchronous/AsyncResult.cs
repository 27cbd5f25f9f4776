#region Using Directives

using Velvarel.Core.Threading;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ConstrainedExecution;
using System.Security.Permissions;

#endregion

namespace Velvarel.Core.Asynchronous
{
    /// <summary>
    /// The async result.
    /// </summary>
    [DebuggerStepThrough]
    public class AsyncResult<TResult> : AsyncResult
    {
        #region ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncResult{TResult}"/> class.
        /// </summary>
        /// <param name="asyncCallback">
        /// The async callback.
        /// </param>
        /// <param name="state">
        /// The state.
        /// </param>
        public AsyncResult(AsyncCallback asyncCallback, object state)
            : base(asyncCallback, state)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncResult{T}"/> class.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <param name="asyncCallback">The async callback.</param>
        /// <param name="state">The state.</param>
        public AsyncResult(TResult result, AsyncCallback asyncCallback, object state)
            : base(asyncCallback, state)
        {
            // Builds a result that is already complete, so EndInvoke returns result at once.
            this.Result = result;
            this.SetComplete(result, true);
        }
        #endregion ctor

        #region Properties

        /// <summary>
        /// Gets the result.
        /// </summary>
        public TResult Result { get; private set; }

        #endregion Properties

        #region Methods

        public static TResult EndInvoke(IAsyncResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            var asyncResult = result as AsyncResult<TResult>;
            if (asyncResult == null)
            {
                throw new ArgumentException("Result is not an AsyncResult<TResult>.", "result");
            }

            return asyncResult.EndInvoke();
        }

        /// <summary>
        /// The set complete.
        /// </summary>
        /// <param name="result">
        /// The result.
        /// </param>
        /// <param name="completedSynchronously">
        /// The completed synchronously.
        /// </param>
        public void SetComplete(TResult result, bool completedSynchronously)
        {
            this.Result = result;
            // null cannot convert to an unconstrained TResult, so this calls the base overload,
            // not itself. Result is stored first so a released waiter reads the new value.
            this.SetComplete(null, completedSynchronously);
        }

        /// <summary>
        /// The end invoke.
        /// </summary>
        /// <returns>
        /// The <see cref="TResult"/>.
        /// </returns>
        public TResult EndInvoke()
        {
            // Waits for completion before reading Result.
            base.EndInvoke();
            return this.Result;
        }

        #endregion Methods
    }
}
