using Velvarel.Core.Synchronization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// A file of a folder being transferred, and how its transfer went.
    /// </summary>
    public class FolderItem
    {
        public string RelativePath { get; set; }
        public long Size { get; set; }
        public VersionElement ChangeVersion { get; set; }
        public ulong FileUploadToken { get; set; }
        /// <summary>
        /// Defaults to Completed, value 0, also named Unknown, until a status is set.
        /// </summary>
        public FolderItemTransferStatus TransferStatus { get; set; }
        public FolderItemTransferStatusReason TransferStatusReason { get; set; }
    }
}
