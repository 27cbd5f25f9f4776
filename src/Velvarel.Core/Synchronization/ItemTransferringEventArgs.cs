namespace Velvarel.Core.Synchronization
{
    /// <summary>
    /// Event args for the change that is being applied (i.e. making progress).
    /// </summary>
    public class ItemTransferringEventArgs : ItemApplyingEventArgs
    {
        /// <summary>
        /// The percentage is taken as given, with no range check on it.
        /// </summary>
        public ItemTransferringEventArgs(ItemChange change, int percentComplete)
            : base(change)
        {
            CompletePercent = percentComplete;
        }

        public int CompletePercent { get; private set; }
    }
}
