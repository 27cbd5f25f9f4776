#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

#endregion

namespace Velvarel.Core.Asynchronous
{
    /// <summary>
    /// The async.
    /// </summary>
    [DebuggerStepThrough]
    public sealed partial class Async<T> : Async
    {
        #region Public Methods

        /// <summary>
        /// The begin execute.
        /// </summary>
        /// <param name="createWork">
        /// The create work.
        /// </param>
        /// <param name="outer">
        /// The outer.
        /// </param>
        /// <returns>
        /// The begin execute.
        /// </returns>
        public static Async<T> BeginExecute(Func<Async<T>, IEnumerator<IAsyncResult>> createWork, Async outer, AsyncCallback endCancelledResult = null)
        {
            // The nested Async<T> completes into outer's inbox; the outer work reads its value
            // with EndExecute.
            return new Async<T>(createWork, outer.Callback, null, endCancelledResult);
        }

        /// <summary>
        /// The begin execute.
        /// </summary>
        /// <param name="createWork">
        /// The create work.
        /// </param>
        /// <param name="callback">
        /// The callback.
        /// </param>
        /// <param name="state">
        /// The state.
        /// </param>
        /// <returns>
        /// The begin execute.
        /// </returns>
        public static Async<T> BeginExecute(Func<Async<T>, IEnumerator<IAsyncResult>> createWork, AsyncCallback callback, object state = null, AsyncCallback endCancelledResult = null)
        {
            return new Async<T>(createWork, callback, state, endCancelledResult);
        }

        /// <summary>
        /// The end execute.
        /// </summary>
        /// <param name="result">
        /// The result.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// result is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// Result is not an Async[T]."/&gt;. </br>-or-</br>Result is not the returned IAsyncResult from a call to Async[T].BeginExecute.
        /// </exception>
        public static T EndExecute(IAsyncResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            var asyncT = result as Async<T>;
            if (asyncT == null)
            {
                throw new ArgumentException("Result is not an Async<T>.", "result");
            }

            // Waits, then returns the value assigned to Return.
            return asyncT.EndExecute();
        }

        /// <summary>
        /// The execute.
        /// </summary>
        /// <param name="createWork">
        /// The create work.
        /// </param>
        /// <returns>
        /// The execute.
        /// </returns>
        public static T Execute(Func<Async<T>, IEnumerator<IAsyncResult>> createWork, AsyncCallback endCancelledResult = null)
        {
            // Blocks the caller until the work finishes, then returns its value.
            return Async<T>.BeginExecute(createWork, null, null, endCancelledResult).EndExecute();
        }

        #endregion Public Methods

        #region Non-Public Methods

        /// <summary>
        /// The on completed.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// Return value of Async[T] has not been set.
        /// </exception>
        protected override void OnCompleted()
        {
            // Every path of the work that ends normally must assign Return.
            if (!this.isReturnValueSet)
            {
                throw new InvalidOperationException("Return value of Async<T> has not been set before completing the enumeration.");
            }

            base.OnCompleted();
        }

        /// <summary>
        /// The end execute.
        /// </summary>
        /// <returns>
        /// The <see cref="T"/>.
        /// </returns>
        /// <exception cref="System.InvalidOperationException">
        /// Return value of Async[T] has not been set.
        /// </exception>
        private T EndExecute()
        {
            base.EndExecute();
            // The check repeats here because completion may come through Cancel or an exception,
            // neither of which passes OnCompleted.
            if (!this.isReturnValueSet)
            {
                throw new InvalidOperationException("Return value of Async<T> has not been set before ending execution.");
            }

            return this.returnValue;
        }

        #endregion Non-Public Methods

        #region Properties

        /// <summary>
        /// Sets the return.
        /// </summary>
        public T Return
        {
            set
            {
                // A separate flag lets default(T) count as a set value. Return may be assigned
                // more than once; the last value wins.
                this.isReturnValueSet = true;
                this.returnValue = value;
            }
        }

        #endregion Properties

        #region Fields

        /// <summary>
        /// The return value.
        /// </summary>
        private T returnValue;

        /// <summary>
        /// Whether the return value has been set.
        /// </summary>
        private bool isReturnValueSet;

        #endregion Fields
    }
}
