namespace Velvarel.Core.Synchronization
{
    /// <summary>
    /// Event args for the change that is conflicting.
    /// </summary>
    public class ItemConflictingEventArgs : ItemApplyingEventArgs
    {
        /// <summary>
        /// Adds nothing to the base; the type alone marks a conflicting change.
        /// </summary>
        public ItemConflictingEventArgs(ItemChange change)
            : base(change)
        {
        }
    }
}
