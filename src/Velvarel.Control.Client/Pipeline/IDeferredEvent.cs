using System;

namespace Velvarel.Control.Client.Pipeline
{
    /// <summary>
    /// Biolerplate base class to abstract IEvt_foo.FireEvent and .BeginFireEvent to only BeginDispatch and a shared one-liner EndDispatch.
    /// This interface has the same constraints as IAsyncResult in that all resources are to be released on EndDispatch (so it
    /// can only be called once).
    /// </summary>
    public interface IDeferredEvent
    {
        /// <summary>
        /// Same as BeginDispatch but waits for the delegate event to complete.
        /// </summary>
        void Dispatch();

        /// <summary>
        /// We need a helper object to know when an event finishes, so this interface instance will be returned for every event raise;
        /// it can be a reused object.
        /// </summary>
        /// <returns>An object that can be used to check the status (before or after completion) of the dispatch process</returns>
        IAsyncResult BeginDispatch(AsyncCallback callback, object state);

        /// <summary>
        /// Dispose operations will go here; This interface shares all the same code to handle firing events except
        /// the final line, EndDispatch();
        /// </summary>
        /// <param name="completionToken">The return value of BeginDispatch</param>
        void EndDispatch(IAsyncResult completionToken);
    }
}
