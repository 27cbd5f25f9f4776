namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents a folder permissions account.
    /// </summary>
    public class FolderPermission
    {
        /// <summary>
        /// Pairs a folder id with a node and a folder operation.
        /// </summary>
        public ulong FolderId { get; set; }

        public Node Node { get; set; }

        public FolderOperation Operation { get; set; }
    }
}
