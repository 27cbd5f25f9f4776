using System;

namespace Velvarel.Core.Synchronization
{
    /// <summary>
    /// Every hook is empty, so a subclass overrides only the events it cares about. Any event left
    /// alone is ignored.
    /// </summary>
    public class SyncEvents
    {
        public virtual void OnItemsDetected(ItemsDetectedEventArgs args)
        {
        }

        public virtual void OnItemApplying(ItemApplyingEventArgs args)
        {
        }

        public virtual void OnItemConflicting(ItemConflictingEventArgs args)
        {
        }

        public virtual void OnItemSkipped(ItemSkippedEventArgs args)
        {
        }

        public virtual void OnItemTransferring(ItemTransferringEventArgs args)
        {
        }

        public virtual void OnItemApplied(ItemAppliedEventArgs args)
        {
        }
    }

    /// <summary>
    /// Event args for the changes being applied to the synchronization provider.
    /// </summary>
    public class ItemApplyingEventArgs : EventArgs
    {
        /// <summary>
        /// The applying, conflicting, transferring and applied events all derive from this class,
        /// so each one carries the change.
        /// </summary>
        public ItemApplyingEventArgs(ItemChange change)
        {
            Change = change;
        }

        public ItemChange Change { get; private set; }
    }

    /// <summary>
    /// Event args for the change that was applied the synchronization provider.
    /// </summary>
    public class ItemAppliedEventArgs : ItemApplyingEventArgs
    {
        public ItemAppliedEventArgs(ItemChange change)
            : base(change)
        {
        }
    }
}
