using System;

namespace Velvarel.Core.Synchronization
{
    /// <summary>
    /// Event args for the change that was skipped when being applied to the synchronization provider.
    /// </summary>
    public class ItemSkippedEventArgs : ItemApplyingEventArgs
    {
        /// <summary>
        /// exception defaults to null. Both values are fixed at construction.
        /// </summary>
        public ItemSkippedEventArgs(ItemChange change, SkipReason reason, Exception exception = null)
            : base(change)
        {
            Reason = reason;
            Exception = exception;
        }

        public SkipReason Reason { get; private set; }

        public Exception Exception { get; private set; }
    }
}
