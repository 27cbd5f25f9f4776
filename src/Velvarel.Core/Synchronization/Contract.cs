using System;
using System.IO;

namespace Velvarel.Core.Synchronization
{
    /// <summary>
    /// Specifies conflict resolution strategy
    /// </summary>
    public enum ConflictResolutionPolicy : byte
    {
        None = 0, // files not on sync; tombstones not applied

        /// <summary>
        /// This is the old default and the one with the most data loss potential
        /// </summary>
        Overwrite = 1,

        /// <summary>
        /// This is the new default. It guarantees no data loss.
        /// </summary>
        RenameTargetFiles = 2,

        /// <summary>
        /// It is NOT guaranteed to have no data loss if the FileLoader implementation does not guarantee no data loss.
        /// </summary>
        RenameSourceFiles = 3,

        /// <summary>
        /// This has the same value, 0, as None, so the two compare equal and ToString may print
        /// either name.
        /// </summary>
        RemoteWins = None, // what the local applier asks to learn whether a change conflicts: no policy resolves it
    }

    public enum SyncDirection
    {
        Upload,
        Download,
        /// <summary>
        /// Synchronize downloads for every value other than Upload and uploads for every value
        /// other than Download, so Both runs both sessions, download first.
        /// </summary>
        Both
    }

    /// <summary>
    /// Keeps track of the current state of the synchronizer.
    /// </summary>
    public enum SyncState
    {
        Idle,
        Uploading,
        Downloading,
        /// <summary>
        /// SyncEngine.Cancel reports Cancelling. Every finished run then reports Cancelled or Idle.
        /// </summary>
        Cancelling,
        Cancelled
    }

    /// <summary>
    /// Reason why a synchronization process terminated. When in retry loops, we assume
    /// that the process will not be retried indefinitely when the reason is any value 
    /// other than None or ServiceStop.
    /// </summary>
    public enum SyncTerminationReason 
    {
        None, // either the sync has not been canceled forcibly or a reason has not be specified
        NotTerminated, // the sync has not been cancelled and will either run indefinitely or will terminate on its own (i.e. only hitting the end of the file tree ends a sync cycle)
        ServiceStop, // the user requested the termination (i.e. signed out or uninstalled)
        TransferErrorThreshold, // file corruption error count has been exceeded
        CloudControlUnavailable, // catastrophic error count for a particular command has been exceeded
        CloudOperationRejected, // this client was unable to generate valid authentication headers for a cloud service request (i.e. their security token has become stale and is unable to refresh)
        InsufficientCloudSpace, // insufficient quota, whether at dss or meta data layer
        UnhandledException, // an unexpected exception was thrown by a background action
        PipelineHangDetected, // a pipeline component has become unresponsive
        CloudIndexCorrupted, // local metadata is corrupt
        /// <summary>
        /// This has the same value as None, so a returned Continue cannot be told apart from None.
        /// </summary>
        Continue = None // nothing calls for ending the sync
    }

    /// <summary>
    /// The members are numbered explicitly, so reordering them does not change their int values.
    /// </summary>
    public enum SkipReason : int
    {
        Unknown = 0,
        UnknownError = 1,
        IOError = 2,  // local connection error or portal error contacting the storage service
        ChangedOnSource = 3,  // unexpected change on src file, such as file is locked, modified, renamed or deleted
        ChangedOnTarget = 4,  // unexpected change on target file, such as file modified or renamed
        ChangeAlreadyApplied = 5, // the changes have already been applied, nothing to do
        Cancelled = 6,      // cancelled 
        InvalidItem = 7,    // invalid name/path for local file system (i.e. leading/trailing spaces, reserved chars, etc)
        InsufficientQuota = 8, // insufficient quota, whether at dss or meta data layer
    }

    public interface ISyncCancel
    {
        /// <summary>
        /// SyncEngine keeps only the reason from the first call. Later calls return at once and
        /// drop their progressAction.
        /// </summary>
        void Cancel(SyncTerminationReason reason, Action progressAction = null);
    }

    /// <summary>
    /// SyncEngine disposes each batch's loader once that batch has been applied.
    /// </summary>
    public interface IFileLoader : IDisposable
    {
        /// <summary>
        /// Gets metadata for the specified item, either through a file system operation or
        /// a remote server request. Call dispose on items that are not used, otherwise memory will leak.
        /// </summary>
        /// <param name="metadata">file id and preferrably also version</param>
        /// <param name="requireChecksum">the type of data integrity guarantee to be requested from the server (requires checksum for downloads, but not uploads)</param>
        ItemChange GetItem(ItemVersion metadata, FairTokenBucket throttle = null, bool requireChecksum = true);
        /// <summary>
        /// Begin and End follow the IAsyncResult pattern: each result from Begin goes to the
        /// matching End of the same loader.
        /// </summary>
        IAsyncResult BeginGetItem(ItemVersion metadata, AsyncCallback callback, object state, FairTokenBucket throttle = null, bool requireChecksum = true);
        ItemChange EndGetItem(IAsyncResult result);

        /// <summary>
        /// Copies the item to the target destination path on the local file system
        /// </summary>
        void GetItemContents(ItemChange item, string destinationPath, out Stream stream, FairTokenBucket throttle = null);
        IAsyncResult BeginGetItemContents(ItemChange item, string destinationPath, AsyncCallback callback, object state, FairTokenBucket throttle = null);
        void EndGetItemContents(IAsyncResult result, out Stream stream);

        /// <summary>
        /// Modifies the version of the specified file, effectively performing an update
        /// </summary>
        void MarkFileAsChanged(ItemChange file);

        /// <summary>
        /// Cancels the current file operation
        /// </summary>
        void Cancel();
    }
}
