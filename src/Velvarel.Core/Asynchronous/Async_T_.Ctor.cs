#region Using Directives

using System;
using System.Collections.Generic;

#endregion

namespace Velvarel.Core.Asynchronous
{
    public sealed partial class Async<T>
    {
        /// <summary>
        /// Wraps the typed work factory so the base class can call it with the untyped Async. A
        /// null factory stays null.
        /// </summary>
        private Async(Func<Async<T>, IEnumerator<IAsyncResult>> createWork, AsyncCallback callback, object state, AsyncCallback endCancelledResult)
            : base(createWork == null ? null : (Func<Async, IEnumerator<IAsyncResult>>)(outer => createWork((Async<T>)outer)), callback, state, endCancelledResult)
        {
        }

        /// <summary>
        /// Gets or sets the inner operation this one waits on.
        /// </summary>
        public IAsyncResult AsyncResult { get; set; }

        /// <summary>
        /// Ends the work with its return value.
        /// </summary>
        public void End(T result)
        {
            this.Return = result;
        }
    }
}
