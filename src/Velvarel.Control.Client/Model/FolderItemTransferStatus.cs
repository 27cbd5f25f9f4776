namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// The transfer status of a given file/folder item.
    /// </summary>
    public enum FolderItemTransferStatus : byte
    {
        /// <summary>
        /// The upload completed successfully
        /// </summary>
        Completed = 0x00,

        /// <summary>
        /// The upload left in this state if the client crashed during upload..
        /// This state will result in the file being moved into the FileMissing state on the next startup.
        /// </summary>
        FailedClient = 0x02, // older name for this state is 'Missing'

        /// <summary>
        /// The upload that had been in the waiting state has been started and should not restart without sending a new metadata request
        /// </summary>
        PendingTransfer = 0x03, // older name for this state is 'Waiting'

        /// <summary>
        /// For compatibility with old clients, this state will be ignored by new sync clients; however results in a full folder resync 
        /// </summary>
        Query = 0x04,

        /// <summary>
        /// No status reported: a transfer that ended without failing.
        /// </summary>
        Unknown = Completed
    }
}
