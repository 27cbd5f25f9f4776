namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Defines the relationship of a folder with a user.
    /// </summary>
    public enum FolderListType
    {
        /// <summary>
        /// The folder creator
        /// </summary>
        Owned,
        /// <summary>
        /// The item is part of the cross account sharing network
        /// </summary>
        Shared,
        /// <summary>
        /// The aggregation of owned and shared
        /// </summary>
        OwnedAndShared
    }
}
