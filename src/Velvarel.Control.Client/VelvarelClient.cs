using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using log4net;
using Velvarel.Control.Client.Model;
using Velvarel.Control.Client.Pipeline;
using Velvarel.Control.Client.Pipeline.Download;
using Velvarel.Control.Client.Pipeline.Upload;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.Log;
using Velvarel.Core.Rest;
using Velvarel.Core.Seda;
using Velvarel.Core.Synchronization;
using FS = Velvarel.Core.FS;

namespace Velvarel.Control.Client
{

    /// <summary>
    /// The Velvarel Client SDK entry point.
    /// </summary>
    public sealed class VelvarelClient : IVelvarelClientEvents
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(VelvarelClient));

        internal const int MinimumNumberOfHangs = 3;

        private const int PipelineMonitorIntervalDefault = 300000;
        private const string TempFolder = "temp";
        private const string UploadFolder = "upload";
        private const string DownloadFolder = "download";

        private readonly ICloudControlClient cloudClient;

        private static readonly object PipelineGuard = new object();
        private static volatile StageManager stageManager;
        private static System.Threading.Timer pipelineMonitorTimer;
        private static int isMonitoringPipelines;
        private static int consecutiveHangsDetected;
        private static DateTime? firstHangDetected;

        private static bool allCancelled;
        private bool cancelled;
        private readonly Dictionary<string, IAsyncResult> uploadTokens = new Dictionary<string, IAsyncResult>();
        private readonly Dictionary<string, FileFetchAndDownloadJob> downloadJobs = new Dictionary<string, FileFetchAndDownloadJob>();

        /// <summary>
        /// Creates a new Velvarel client for performing requests against Velvarel cloud storage.
        /// </summary>
        /// <param name="server">The Velvarel cloud URI for the client.</param>
        /// <param name="nodeId">The registered node id for this application.</param>
        /// <param name="secretKey">The registered secret key for this application.</param>
        /// <param name="settings">Additional settings to configure throttling and processing limits in the client.</param>
        public VelvarelClient(Uri server, OverlayId nodeId, OverlayId secretKey, VelvarelClientSettings settings = null)
            : this(new CloudControlClient(server, nodeId, secretKey), settings)
        {
        }

        /// <summary>
        ///  Creates a new Velvarel client for performing requests against Velvarel cloud storage. Used only internally for testing.
        /// </summary>
        /// <param name="cloudClient">The cloud control client instance to use for requests.</param>
        /// <param name="settings">Additional settings to configure throttling and processing limits in the client.</param>
        internal VelvarelClient(ICloudControlClient cloudClient, VelvarelClientSettings settings = null)
        {
            this.cloudClient = cloudClient;
            this.cloudClient.UserAgentString = GetUserAgentString();

            if (settings == null)
            {
                settings = VelvarelClientSettings.Defaults;
            }
            else if (settings.CachePath == null)
            {
                settings.CachePath = VelvarelClientSettings.Defaults.CachePath;
            }

            Log.Info(settings);

            // Setup our cache directory for chunk temp files
            var tempPath = FS.Path.Combine(settings.CachePath, TempFolder);
            var uploadPath = FS.Path.Combine(settings.CachePath, UploadFolder);

            // Clear out any leftover temp and upload files.
            FS.FileSystemUtil.SafeDeleteDirectory(tempPath, true, Log.IsDebugEnabled);
            FS.FileSystemUtil.SafeDeleteDirectory(uploadPath, true, Log.IsDebugEnabled);

            this.UploadFileCache = new SimpleFileCache(tempPath, uploadPath);
            this.DownloadFileCache = new SimpleFileCache(tempPath, FS.Path.Combine(settings.CachePath, DownloadFolder));

            InitializePipelines(settings);
        }

        /// <summary>Event that fires when we detect a pipeline hang.</summary>
        public static event EventHandler<EventArgs> PipelineHangDetected;

        /// <summary>
        /// Event raised when a file is starting in the upload pipeline.
        /// </summary>
        public event EventHandler<FileItemEventArgs> FileStarting;

        /// <summary>
        /// Event raised when a file is transferring in the upload pipeline.
        /// </summary>
        public event EventHandler<FileItemEventArgs> FileTransferring;

        /// <summary>
        /// Event raised when a file is stopping in the upload pipeline.
        /// </summary>
        public event EventHandler<FileItemEventArgs> FileStopped;

        /// <summary>
        /// Event raised when a block is starting in the upload pipeline.
        /// </summary>
        public event EventHandler<BlockItemEventArgs> BlockStarting;

        /// <summary>
        /// Event raised when a block has generated fragments in the upload pipeline.
        /// </summary>
        public event EventHandler<BlockItemEventArgs> BlockFragmentsReady;

        /// <summary>
        /// Event raised when a block is stopped in the upload pipeline.
        /// </summary>
        public event EventHandler<BlockItemEventArgs> BlockStopped;

        /// <summary>
        /// Event raised when a fragment is starting in the upload pipeline.
        /// </summary>
        public event EventHandler<FragmentItemEventArgs> FragmentStarting;

        /// <summary>
        /// Event raised prior to a fragment is transferring in the upload pipeline.
        /// </summary>
        public event EventHandler<FragmentItemEventArgs> FragmentTransferring;

        /// <summary>
        /// Event raised when a fragment is stopping in the upload pipeline.
        /// </summary>
        public event EventHandler<FragmentItemEventArgs> FragmentStopped;

        /// <summary>
        /// Returns the name of the configured user account.
        /// </summary>
        public string UserName
        {
            get
            {
                return cloudClient.UserName;
            }
        }

        /// <summary>
        /// Returns or configures the throttling limits for all upload pipelines.
        /// </summary>
        public FairTokenBucket UploadThrottle
        {
            get
            {
                return stageManager.UploadController.NetworkStage.Throttle;
            }
            set
            {
                stageManager.UploadController.NetworkStage.Throttle = value;
            }
        }

        /// <summary>
        /// Returns or configures the throttling limits for all download pipelines.
        /// </summary>
        public FairTokenBucket DownloadThrottle
        {
            get
            {
                return stageManager.DownloadController.NetworkStage.Throttle;
            }
            set
            {
                stageManager.DownloadController.NetworkStage.Throttle = value;
            }
        }

        /// <summary>Returns the actual current byte rate of all upload pipelines.</summary>
        public double CurrentUploadThroughput
        {
            get
            {
                var sm = stageManager;
                if (sm != null && sm.UploadController != null)
                {
                    return sm.UploadController.NetworkStage.Rate.Current;
                }

                return 0;
            }
        }

        /// <summary>Returns the actual current byte rate of all download pipelines.</summary>
        public double CurrentDownloadThroughput
        {
            get
            {
                var sm = stageManager;
                if (sm != null && sm.DownloadController != null)
                {
                    return sm.DownloadController.NetworkStage.Rate.Current;
                }

                return 0;
            }
        }

        /// <summary>
        /// The cloud control client that communicates with the cloud service.
        /// </summary>
        public ICloudControlClient CloudControlClient
        {
            get
            {
                return this.cloudClient;
            }
        }

        /// <summary>
        /// Convenience accessor for the global stage manager instance.
        /// </summary>
        /// <exception cref="ObjectDisposedException">Thrown if the stage manager has not been initialized or has been canceled.</exception>
        internal static StageManager StageManager
        {
            get
            {
                var sm = stageManager;
                if (sm == null)
                {
                    throw new ObjectDisposedException("stageManager");
                }

                return sm;
            }
        }

        /// <summary>
        /// The file chunk cache.
        /// </summary>
        internal IFileCache UploadFileCache { get; private set; }

        /// <summary>
        /// The file chunk cache.
        /// </summary>
        internal IFileCache DownloadFileCache { get; private set; }

        /// <summary>
        /// Whether this client or all clients have been cancelled.
        /// </summary>
        private bool IsCancelled
        {
            get
            {
                return allCancelled || this.cancelled;
            }
        }

        /// <summary>
        /// Configures the throttling settings for the upload pipelines.
        /// </summary>
        /// <param name="rate">The limit in bytes/second.</param>
        public static void SetUploadThrottle(long rate)
        {
            var sm = stageManager;
            if (sm == null || sm.UploadController == null)
            {
                return;
            }

            sm.UploadController.MaxRate = rate;
        }

        /// <summary>
        /// Configures the throttling settings for the download pipelines.
        /// </summary>
        /// <param name="rate">The limit in bytes/second.</param>
        public static void SetDownloadThrottle(long rate)
        {
            var sm = stageManager;
            if (sm == null || sm.DownloadController == null)
            {
                return;
            }

            sm.DownloadController.MaxRate = rate;
        }

        /// <summary>
        /// Dump the state of the pipelines.
        /// </summary>
        public static void DumpFullState()
        {
            var stageSnapshot = TakeStageSnapshot();
            if (stageSnapshot == null)
            {
                return;
            }

            LogStageSnapshot(stageSnapshot, true);
        }

        /// <summary>
        /// Checks the pipelines for a state of hang.
        /// </summary>
        public static void CheckPipelineState()
        {
            var stageSnapshot = TakeStageSnapshot();
            if (stageSnapshot == null)
            {
                return;
            }

            DetectStageSnapshotHang(stageSnapshot);
        }

        /// <summary>
        /// Cancels all outstanding file upload and download requests in progress.
        /// </summary>
        public static void CancelAll()
        {
            StageManager retired = null;
            lock (PipelineGuard)
            {
                if (allCancelled)
                {
                    return;
                }

                allCancelled = true;
                if (pipelineMonitorTimer != null)
                {
                    pipelineMonitorTimer.Change(-1, -1);
                    pipelineMonitorTimer.Dispose();
                    pipelineMonitorTimer = null;
                }

                if (stageManager != null)
                {
                    retired = stageManager;
                    stageManager = null;
                }
            }

            if (retired != null)
            {
                try
                {
                    Log.InfoFormat("cancelling all outstanding work");
                    retired.CancelAll();
                }
                finally
                {
                    retired.Dispose();
                }
            }
        }

        /// <summary>
        /// Adds a rate-controlled stage to the upload pipelines
        /// </summary>
        /// <param name="stage">Implementation of the stage</param>
        public void AddUploadStage(IRateLimitedStage stage, bool inFront = false)
        {
            stageManager.UploadController.AddStage(stage, inFront);
        }

        /// <summary>
        /// Removes a previously added rate-controlled stage from the upload pipelines.
        /// </summary>
        /// <param name="stage">The implementation of the rate-controlled stage.</param>
        public void RemoveUploadStage(IRateLimitedStage stage)
        {
            var sm = stageManager;
            if (sm != null && sm.UploadController != null)
            {
                stageManager.UploadController.RemoveStage(stage);
            }
        }

        /// <summary>
        /// Adds a rate-controlled stage to the download pipelines.
        /// </summary>
        /// <param name="stage">Implementation of the stage.</param>
        public void AddDownloadStage(IRateLimitedStage stage, bool inFront = false)
        {
            stageManager.DownloadController.AddStage(stage, inFront);
        }

        /// <summary>
        /// Removes a previously added rate-controlled stage from the download pipelines.
        /// </summary>
        /// <param name="stage">The implementation of the rate-controlled stage.</param>
        public void RemoveDownloadStage(IRateLimitedStage stage)
        {
            var sm = stageManager;
            if (sm != null && sm.DownloadController != null)
            {
                stageManager.DownloadController.RemoveStage(stage);
            }
        }

        /// <summary>
        /// Creates a new folder in Velvarel cloud storage.
        /// </summary>
        /// <param name="folderName">The name of the folder to create.</param>
        /// <param name="maxFileAgeInDays">Maximum age of files to retain (days) for versioning and soft delete.</param>
        /// <param name="maxFileVersions">Maximum number of file revisions to retain for versioning purposes.</param>
        /// <returns>A <see cref="Model.Folder"/> object for the created folder.</returns>
        public Folder CreateFolder(string folderName, ushort maxFileAgeInDays = 15, ushort maxFileVersions = 1)
        {
            var folder = new Folder() { Name = folderName, MaximumFileAgeInDays = maxFileAgeInDays, MaximumFileVersions = maxFileVersions };
            return this.cloudClient.EndCreateFolder(this.cloudClient.BeginCreateFolder(folder, null, null, null));
        }

        /// <summary>
        /// Deletes a folder in Velvarel cloud storage.
        /// </summary>
        /// <param name="folderId">The id of the remote folder to delete.</param>
        public void DeleteFolder(ulong folderId)
        {
            this.cloudClient.EndDeleteFolder(this.cloudClient.BeginDeleteFolder(folderId, null, null, null));
        }

        /// <summary>
        /// Retrieves the metadata for a folder from Velvarel cloud storage.
        /// </summary>
        /// <param name="folderId">The id of the remote folder.</param>
        /// <returns>The folder's metadata.</returns>
        public Folder GetFolder(ulong folderId)
        {
            return this.cloudClient.EndRetrieveFolder(this.cloudClient.BeginRetrieveFolder(folderId, null, null, null));
        }

        /// <summary>
        /// Initiates an asynchronous operation to create a sub folder in Velvarel cloud storage.
        /// </summary>
        /// <param name="folderId">The id of the remote folder.</param>
        /// <param name="relativePath">The full relative path of folder to create (i.e. folders/folderInFolder/newFolder).</param>
        /// <param name="syncInfo">Item sync info if this is a sync operation.</param>
        /// <param name="callback">A callback to invoke when the operation has completed.</param>
        /// <param name="state">A state object to include for the operation.</param>
        /// <returns>The <see cref="IAsyncResult"/> for the asynchronous operation.</returns>
        public IAsyncResult BeginCreateSubFolder(ulong folderId, string relativePath, ItemSyncInfo syncInfo, AsyncCallback callback, object state)
        {
            return this.cloudClient.BeginCreateSubFolder(folderId, relativePath, syncInfo, callback, state);
        }

        /// <summary>
        /// Finishes an asynchronous call to create a subfolder.
        /// </summary>
        /// <param name="result">The <see cref="IAsyncResult"/> returned with the initial request.</param>
        /// <returns>The item metadata of the folder.</returns>
        public ItemMetadata EndCreateSubFolder(IAsyncResult result)
        {
            return this.cloudClient.EndCreateSubFolder(result);
        }

        /// <summary>
        /// Creates a sub folder in Velvarel cloud storage.
        /// </summary>
        /// <param name="folderId">The id of the remote folder.</param>
        /// <param name="relativePath">The full relative path of folder to create (i.e. folders/folderInFolder/newFolder).</param>
        /// <param name="syncInfo">Item sync info if this is a sync operation.</param>
        /// <returns>The item metadata of the folder.</returns>
        public ItemMetadata CreateSubFolder(ulong folderId, string relativePath, ItemSyncInfo syncInfo = null)
        {
            return this.EndCreateSubFolder(this.BeginCreateSubFolder(folderId, relativePath, syncInfo, null, null));
        }

        /// <summary>
        /// Initiates an asynchronous operation to delete a subfolder in Velvarel cloud storage.
        /// </summary>
        /// <param name="folderId">The id of the remote folder.</param>
        /// <param name="relativePath">The full relative path of folder to be deleted (i.e. folders/folderInFolder/folderToDelete).</param>
        /// <param name="recursive">True to enable recursive delete to remove subfolders and files.</param>
        /// <param name="syncInfo">Item sync info if this is a sync operation.</param>
        /// <param name="callback">The method to call when the operation has been completed.</param>
        /// <param name="state">The state object for the operation.</param>
        /// <returns>An <see cref="IAsyncResult"/> for the asynchronous operation.</returns>
        public IAsyncResult BeginDeleteSubFolder(ulong folderId, string relativePath, bool recursive, ItemSyncInfo syncInfo, AsyncCallback callback, object state)
        {
            return this.cloudClient.BeginDeleteSubFolder(folderId, relativePath, recursive, syncInfo, callback, state);
        }

        /// <summary>
        /// Finishes the request for <see cref="BeginDeleteSubFolder"/>.
        /// </summary>
        /// <param name="result">The result of the asynchronous call.</param>
        /// <returns>The item metadata of the deleted folder.</returns>
        public ItemMetadata EndDeleteSubFolder(IAsyncResult result)
        {
            return this.cloudClient.EndDeleteSubFolder(result);
        }

        /// <summary>
        /// Deletes a subfolder in Velvarel cloud storage.
        /// </summary>
        /// <param name="folderId">The id of the remote folder.</param>
        /// <param name="relativePath">The full relative path of folder to be deleted (i.e. folders/folderInFolder/folderToDelete).</param>
        /// <param name="recursive">True to enable recursive delete to remove subfolders and files.</param>
        /// <param name="syncInfo">Item sync info if this is a sync operation.</param>
        /// <returns>The item metadata of the deleted folder.</returns>
        public ItemMetadata DeleteSubFolder(ulong folderId, string relativePath, bool recursive, ItemSyncInfo syncInfo = null)
        {
            return this.EndDeleteSubFolder(this.BeginDeleteSubFolder(folderId, relativePath, recursive, syncInfo, null, null));
        }

        /// <summary>
        /// Checks if a subfolder exists in Velvarel cloud storage.
        /// </summary>
        /// <param name="folderId">The id of the remote folder.</param>
        /// <param name="relativePath">The full relative path of folder to check if it exists (i.e. folders/checkForThisSubFolder).</param>
        /// <returns>True if the subfolder exists; otherwise falses.</returns>
        public bool SubFolderExists(ulong folderId, string relativePath)
        {
            try
            {
                var metadata = this.cloudClient.EndGetItemMetadata(
                    this.cloudClient.BeginGetItemMetadata(folderId, relativePath, false, false, false, null, null));
                return metadata != null && metadata.IsSubFolder;
            }
            catch (RestfulException e)
            {
                if (e.StatusCode == HttpStatusCode.NotFound)
                {
                    return false;
                }

                throw;
            }
        }

        /// <summary>
        /// Initiates an asynchronous operation to retrieve the item metadata in a given folder.  
        /// </summary>
        /// <param name="folderId">The id of the folder stored in Velvarel cloud storage.</param>
        /// <param name="relativePath">The path within the folder for the item requested.</param>
        /// <param name="callback">The method to call when the operation has been completed.</param>
        /// <param name="state">The state object for the operation.</param>
        /// <param name="includeBlocks">Whether to include block level details for a file.</param>
        /// <param name="includeDeleted">Whether to return metadata for a deleted file.</param>
        /// <param name="includeContents">Whether to return contents for a subfolder.</param>
        /// <returns>An <see cref="IAsyncResult"/> for the asynchronous operation.</returns>
        public IAsyncResult BeginGetItemMetadata(ulong folderId, string relativePath, AsyncCallback callback, object state, bool includeBlocks = false, bool includeDeleted = false, bool includeContents = false)
        {
            return this.cloudClient.BeginGetItemMetadata(folderId, relativePath, includeBlocks, includeDeleted, includeContents, callback, state);
        }

        /// <summary>
        /// Finishes the request for <see cref="BeginGetItemMetadata"/>.
        /// </summary>
        /// <param name="result">The result of the asynchronous call.</param>
        /// <returns>The item metadata for the item in the given folder.</returns>
        public ItemMetadata EndGetItemMetadata(IAsyncResult result)
        {
            try
            {
                return this.cloudClient.EndGetItemMetadata(result);
            }
            catch (RestfulException e)
            {
                if (e.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }

                throw;
            }
        }

        /// <summary>
        /// Retrieves the item metadata in a given folder.  
        /// </summary>
        /// <param name="folderId">The id of the folder stored in Velvarel cloud storage.</param>
        /// <param name="relativePath">The path within the folder for the item requested.</param>
        /// <param name="includeBlocks">Whether to include block level details for a file.</param>
        /// <param name="includeDeleted">Whether to return metadata for a deleted file.</param>
        /// <param name="includeContents">Whether to return contents for a subfolder.</param>
        /// <returns>The item metadata for the item in the given folder.</returns>
        public ItemMetadata GetItemMetadata(ulong folderId, string relativePath, bool includeBlocks = false, bool includeDeleted = false, bool includeContents = false)
        {
            return this.EndGetItemMetadata(this.BeginGetItemMetadata(folderId, relativePath, null, null, includeBlocks, includeDeleted, includeContents));
        }

        /// <summary>
        /// Retrieves the item metadata for all items in the requested folder (optionally by subfolder) or all items that
        /// match the string.
        /// </summary>
        /// <param name="folderId">The id of the folder stored in Velvarel cloud storage.</param>
        /// <param name="relativePath">The path within the folder.  If querying over all folders, specify null; to query a specific 
        /// subfolder, specify the subfolder path; to query all files in a folder, specify "/".</param>
        /// <param name="query">The query string to filter the results by.  Pass null to get all items in the folder.</param>
        /// <returns>The item metadata for all items matching the search.</returns>
        public IList<ItemMetadata> SearchItems(ulong folderId, string relativePath, string query)
        {
            var response = this.cloudClient.EndSearchItems(this.cloudClient.BeginSearchItems(folderId, relativePath, query, 1, 100, null, null));
            if (response != null && response.Entry != null)
            {
                var items = new List<ItemMetadata>(response.Entry);
                while (response.Entry.Count > 0 && items.Count < response.TotalResults)
                {
                    response = this.cloudClient.EndSearchItems(this.cloudClient.BeginSearchItems(folderId, relativePath, query, items.Count + 1, 100, null, null));
                    items.AddRange(response.Entry);
                }

                return items;
            }

            return null;
        }

        /// <summary>
        /// Initiates an asynchronous operation to delete a file in Velvarel cloud storage.
        /// </summary>
        /// <param name="remoteFolderId">The id of the remote folder.</param>
        /// <param name="remoteFile">The relative path to the remote file.</param>
        /// <param name="syncInfo">Item sync info if this is a sync operation.</param>
        /// <param name="callback">A callback to invoke when the operation has completed.</param>
        /// <param name="state">A state object to include for the operation.</param>
        /// <returns>The <see cref="IAsyncResult"/> for the asynchronous operation.</returns>
        public IAsyncResult BeginDeleteFile(ulong remoteFolderId, string remoteFile, ItemSyncInfo syncInfo, AsyncCallback callback, object state)
        {
            return this.cloudClient.BeginDeleteFile(remoteFolderId, remoteFile, syncInfo, callback, state);
        }

        /// <summary>
        /// Finishes an asynchronous call to delete a file.
        /// </summary>
        /// <param name="result">The <see cref="IAsyncResult"/> returned with the initial request.</param>
        /// <returns>The item metadata for the deleted file.</returns>
        public ItemMetadata EndDeleteFile(IAsyncResult result)
        {
            return this.cloudClient.EndDeleteFile(result);
        }

        /// <summary>
        /// Deletes a file in Velvarel cloud storage.
        /// </summary>
        /// <param name="remoteFolderId">The id of the remote folder.</param>
        /// <param name="remoteFile">The relative path to the remote file.</param>
        /// <param name="syncInfo">Item sync info if this is a sync operation.</param>
        /// <returns>The item metadata for the deleted file.</returns>
        public ItemMetadata DeleteFile(ulong remoteFolderId, string remoteFile, ItemSyncInfo syncInfo = null)
        {
            return this.EndDeleteFile(this.BeginDeleteFile(remoteFolderId, remoteFile, syncInfo, null, null));
        }

        /// <summary>
        /// Checks if a remote file exists in Velvarel cloud storage.
        /// </summary>
        /// <param name="folderId">The id of the folder stored in Velvarel cloud storage.</param>
        /// <param name="relativePath">The path within the folder for the item requested.</param>
        /// <returns>True if the remote file exists; false otherwise.</returns>
        public bool FileExists(ulong folderId, string relativePath)
        {
            try
            {
                var metadata = this.cloudClient.EndGetItemMetadata(
                    this.cloudClient.BeginGetItemMetadata(folderId, relativePath, false, false, false, null, null));
                return metadata != null && !metadata.IsSubFolder;
            }
            catch (RestfulException e)
            {
                if (e.StatusCode == HttpStatusCode.NotFound)
                {
                    return false;
                }

                throw;
            }
        }

        /// <summary>
        /// Completes a file copy on the remote server (no files are copied via the client).  This method
        /// is blocking and blocks until the copy is complete on the server.
        /// </summary>
        /// <param name="folderId">The folder id for the source file and destination file (copying to different
        /// folders is not supported).</param>
        /// <param name="sourceRelativePath">The relative path to the source file.</param>
        /// <param name="targetRelativePath">The relative path to the destination file.</param>
        /// <returns>Returns the item metadata for the copied file.</returns>
        public ItemMetadata CopyFile(ulong folderId, string sourceRelativePath, string targetRelativePath)
        {
            return this.cloudClient.EndCopyFile(this.cloudClient.BeginCopyFile(folderId, sourceRelativePath, targetRelativePath, null, null));
        }

        /// <summary>
        /// Starts an asynchronous file copy on the remote server (no files are copied via the client).
        /// </summary>
        /// <param name="folderId">The folder id for the source file and destination file (copying to different
        /// folders is not supported).</param>
        /// <param name="sourceRelativePath">The relative path to the source file.</param>
        /// <param name="targetRelativePath">The relative path to the destination file.</param>
        /// <param name="callback">A callback to invoke when the operation has completed.</param>
        /// <param name="state">A state object to include for the operation.</param>
        /// <returns>The <see cref="IAsyncResult"/> for the asynchronous operation.</returns>
        public IAsyncResult BeginCopyFile(ulong folderId, string sourceRelativePath, string targetRelativePath, AsyncCallback callback, object state)
        {
            return this.cloudClient.BeginCopyFile(folderId, sourceRelativePath, targetRelativePath, callback, state);
        }

        /// <summary>
        /// Finishes an asynchronous call to copy a file.
        /// </summary>
        /// <param name="asyncResult">The <see cref="IAsyncResult"/> returned with the initial request.</param>
        /// <returns>Returns the item metadata for the copied file.</returns>
        public ItemMetadata EndCopyFile(IAsyncResult asyncResult)
        {
            return this.cloudClient.EndCopyFile(asyncResult);
        }

        /// <summary>
        /// Completes a file move on the remote server (no files are copied and moved via the client).  This method
        /// is blocking and blocks until the move is complete on the remote server.
        /// </summary>
        /// <param name="folderId">The folder id for the source file and destination file (moving to different
        /// folders is not supported).</param>
        /// <param name="sourceRelativePath">The relative path to the source file.</param>
        /// <param name="targetRelativePath">The relative path to the destination file.</param>
        /// <returns>Returns the item metadata for the moved file.</returns>
        public ItemMetadata MoveFile(ulong folderId, string sourceRelativePath, string targetRelativePath)
        {
            return this.cloudClient.EndMoveFile(this.cloudClient.BeginMoveFile(folderId, sourceRelativePath, targetRelativePath, null, null));
        }

        /// <summary>
        /// Starts an asynchronous file move (copy and delete) on the remote server (no files are copied and moved via the client).
        /// </summary>
        /// <param name="folderId">The folder id for the source file and destination file (moving to different
        /// folders is not supported).</param>
        /// <param name="sourceRelativePath">The relative path to the source file.</param>
        /// <param name="targetRelativePath">The relative path to the destination file.</param>
        /// <param name="callback">A callback to invoke when the operation has completed.</param>
        /// <param name="state">A state object to include for the operation.</param>
        /// <returns>The <see cref="IAsyncResult"/> for the asynchronous operation.</returns>
        public IAsyncResult BeginMoveFile(ulong folderId, string sourceRelativePath, string targetRelativePath, AsyncCallback callback, object state)
        {
            return this.cloudClient.BeginMoveFile(folderId, sourceRelativePath, targetRelativePath, callback, state);
        }

        /// <summary>
        /// Finishes an asynchronous call to move a file.
        /// </summary>
        /// <param name="asyncResult">The <see cref="IAsyncResult"/> returned with the initial request.</param>
        /// <returns>Returns the item metadata for the moved file.</returns>
        public ItemMetadata EndMoveFile(IAsyncResult asyncResult)
        {
            return this.cloudClient.EndMoveFile(asyncResult);
        }

        /// <summary>
        /// Uploads a file to Velvarel cloud storage.
        /// </summary>
        /// <param name="source">The source stream to upload.</param>
        /// <param name="size">The size of the source stream (in bytes).</param>
        /// <param name="folder">The remote folder.</param>
        /// <param name="remoteFile">The relative path of the remote file in the folder.</param>
        /// <param name="fileChecksum">Optional full file checksum hash.</param>
        /// <param name="blockValidationHashes">Optional ordered collection of block hashes for block-level validation.</param>
        /// <param name="syncInfo">Item sync info if this is a sync operation.</param>
        public void UploadFile(Stream source, long size, Folder folder, string remoteFile, byte[] fileChecksum = null, IDictionary<uint, byte[]> blockValidationHashes = null, ItemSyncInfo syncInfo = null)
        {
            this.EndUploadFile(
                this.BeginUploadFile(source, size, folder, remoteFile, fileChecksum, blockValidationHashes, syncInfo, null, null));
        }

        /// <summary>
        /// Uploads a file to Velvarel cloud storage.
        /// </summary>
        /// <param name="localFilename">The local filename to upload.</param>
        /// <param name="folder">The remote folder.</param>
        /// <param name="remoteFile">The relative path of the remote file in the folder.</param>
        /// <param name="fileChecksum">Optional full file checksum hash (for recovery validation).</param>
        /// <param name="syncInfo">Item sync info if this is a sync operation.</param>
        public void UploadFile(string localFilename, Folder folder, string remoteFile, byte[] fileChecksum = null, ItemSyncInfo syncInfo = null)
        {
            this.EndUploadFile(
                this.BeginUploadFile(localFilename, folder, remoteFile, fileChecksum, syncInfo, null, null));
        }

        /// <summary>
        /// Initiates an asynchronous operation to upload the given file to Velvarel cloud storage.
        /// </summary>
        /// <param name="localFilePath">The path to the file to upload.</param>
        /// <param name="folder">The remote folder.</param>
        /// <param name="remoteRelativePath">The relative path of the remote file in the folder.</param>
        /// <param name="fileChecksum">The full file checksum hash.</param>
        /// <param name="syncInfo">Item sync info if this is a sync operation.</param>
        /// <param name="callback">The method to call when the operation has been completed.</param>
        /// <param name="state">The state object for the operation.</param>
        /// <returns>An <see cref="IAsyncResult"/> for the asynchronous operation.</returns>
        public IAsyncResult BeginUploadFile(string localFilePath, Folder folder,
            string remoteRelativePath, byte[] fileChecksum, ItemSyncInfo syncInfo, AsyncCallback callback, object state)
        {
            return Async.BeginExecute(
                ae => this.UploadFile(ae, null, localFilePath, -1, folder, remoteRelativePath, fileChecksum, null, syncInfo),
                 callback, state);
        }

        /// <summary>
        /// Initiates an asynchronous operation to upload the file stream to Velvarel cloud storage.
        /// </summary>
        /// <param name="sourceStream">The source stream.</param>
        /// <param name="size">The length of the source stream.</param>
        /// <param name="folder">The remote folder.</param>
        /// <param name="remoteRelativePath">The relative path of the remote file in the folder.</param>
        /// <param name="fileChecksum">The full file checksum hash (for recovery validation).</param>
        /// <param name="blockValidationHashes">Optional ordered collection of block hashes for block-level validation.</param>
        /// <param name="syncInfo">Item sync info if this is a sync operation.</param>
        /// <param name="callback">The method to call when the operation has been completed.</param>
        /// <param name="state">The state object for the operation.</param>
        /// <returns>An <see cref="IAsyncResult"/> for the asynchronous operation.</returns>
        public IAsyncResult BeginUploadFile(Stream sourceStream, long size, Folder folder,
            string remoteRelativePath, byte[] fileChecksum, IDictionary<uint, byte[]> blockValidationHashes, ItemSyncInfo syncInfo, AsyncCallback callback, object state)
        {
            return Async.BeginExecute(
                ae => this.UploadFile(ae, sourceStream, null, size, folder, remoteRelativePath, fileChecksum, blockValidationHashes, syncInfo),
                 callback, state);
        }

        /// <summary>
        /// Finishes the request for <see cref="BeginUploadFile(string,Folder,string,byte[],ItemSyncInfo,AsyncCallback,object)"/>.
        /// </summary>
        /// <param name="result">The <see cref="IAsyncResult"/> returned with the initial request.</param>
        public void EndUploadFile(IAsyncResult result)
        {
            Async.EndExecute(result);
        }

        /// <summary>
        /// Downloads the remote file from Velvarel cloud storage.
        /// </summary>
        /// <param name="folder">The remote folder.</param>
        /// <param name="remoteFile">The relative path of the remote file to download.</param>
        /// <param name="localFilename">The local filename to download to.</param>
        /// <returns>An instance of <see cref="FileDownloadResult"/> with the full file checksum and ordered block hashes (for recovery validation).</returns>
        public FileDownloadResult DownloadFile(Folder folder, string remoteFile, string localFilename)
        {
            return Async<FileDownloadResult>.Execute(
                ae => this.DownloadFile(ae, folder, remoteFile, localFilename),
                null);
        }

        /// <summary>
        /// Initiates an asynchronous operation to download the remote file from Velvarel cloud storage.
        /// </summary>
        /// <param name="folder">The remote folder.</param>
        /// <param name="remoteFile">The relative path of the remote file to download.</param>
        /// <param name="localFilename">The local filename to download to.</param>
        /// <param name="callback">The method to call when the operation has been completed.</param>
        /// <param name="state">The state object for the operation.</param>
        /// <returns>An <see cref="IAsyncResult"/> for the asynchronous operation.</returns>
        public IAsyncResult BeginDownloadFile(Folder folder, string remoteFile, string localFilename,
            AsyncCallback callback, object state)
        {
            return Async<FileDownloadResult>.BeginExecute(
                ae => this.DownloadFile(ae, folder, remoteFile, localFilename),
                callback, state);
        }

        /// <summary>
        /// Finishes the request for <see cref="BeginDownloadFile(Folder,string,string,AsyncCallback,object)"/>.
        /// </summary>
        /// <param name="result">The <see cref="IAsyncResult"/> returned with the initial request.</param>
        /// <returns>An instance of <see cref="FileDownloadResult"/> with the full file checksum and ordered block hashes (for recovery validation).</returns>
        public FileDownloadResult EndDownloadFile(IAsyncResult result)
        {
            return Async<FileDownloadResult>.EndExecute(result);
        }

        /// <summary>
        /// Synchronously downloads the remote file from Velvarel cloud storage and validates all blocks.
        /// </summary>
        /// <param name="filePath">The local path of the local file to download to.</param>
        /// <param name="folder">The remote folder.</param>
        /// <param name="relativePath">The relative path of the remote file to download.</param>
        /// <param name="blockValidationInfo">The validation hash and block key info for all blocks.</param>
        /// <returns>Statistics about the number of valid and recovered blocks.</returns>
        public Velvarel.Control.Client.Pipeline.Upload.FileRecoveryStatistics RecoverFile(string filePath, Folder folder, string relativePath, SortedDictionary<uint, FileRecoveryBlockInfo> blockValidationInfo)
        {
            return Async<Velvarel.Control.Client.Pipeline.Upload.FileRecoveryStatistics>
                    .Execute(ae => this.RecoverFile(ae, filePath, folder, relativePath, blockValidationInfo), null);
        }

        /// <summary>
        /// Initiates an asynchronous operation to download the remote file from Velvarel cloud storage and validates all blocks.
        /// </summary>
        /// <param name="filePath">The local path of the local file to download to.</param>
        /// <param name="folder">The remote folder.</param>
        /// <param name="relativePath">The relative path of the remote file to download.</param>
        /// <param name="blockValidationInfo">The validation hash and block key info for all blocks.</param>
        /// <param name="callback">The method to call when the operation has been completed.</param>
        /// <param name="state">The state object for the operation.</param>
        /// <returns>An <see cref="IAsyncResult"/> for the asynchronous operation.</returns>
        public IAsyncResult BeginRecoverFile(string filePath, Folder folder, string relativePath, SortedDictionary<uint, FileRecoveryBlockInfo> blockValidationInfo, AsyncCallback callback, object state)
        {
            return Async<Velvarel.Control.Client.Pipeline.Upload.FileRecoveryStatistics>.BeginExecute(
                    (ae) => this.RecoverFile(ae, filePath, folder, relativePath, blockValidationInfo),
                    callback, state);
        }

        /// <summary>
        /// Finishes the request for <see cref="RecoverFile(string,Folder,string,SortedDictionary{uint, FileRecoveryBlockInfo})"/>.
        /// </summary>
        /// <param name="result">The <see cref="IAsyncResult"/> returned with the initial request.</param>
        /// <returns>Statistics about the number of valid and recovered blocks.</returns>
        public Velvarel.Control.Client.Pipeline.Upload.FileRecoveryStatistics EndRecoverFile(IAsyncResult result)
        {
            return Async<Velvarel.Control.Client.Pipeline.Upload.FileRecoveryStatistics>.EndExecute(result);
        }

        /// <summary>
        /// Reads a block from Velvarel cloud storage and verifies the block hash is valid then stores it locally.
        /// Other details like fragment key and block hashes should have already been persisted during upload.
        /// </summary>
        /// <returns>Statistics about the recovered blocks.</returns>
        public Velvarel.Control.Client.Pipeline.Upload.BlockRecoveryStatistics RecoverBlock()
        {
            return Async<Velvarel.Control.Client.Pipeline.Upload.BlockRecoveryStatistics>.Execute(this.RecoverBlock, null);
        }

        /// <summary>
        /// Initiates an asynchronous operation to read a block from Velvarel cloud storage and verifies the block
        /// hash is valid then stores it locally.  Other details like fragment key and block hashes should have
        /// already been persisted during the original upload.
        /// </summary>
        /// <param name="callback">The method to call when the operation has been completed.</param>
        /// <param name="state">The state object for the operation.</param>
        /// <returns>An <see cref="IAsyncResult"/> for the asynchronous operation.</returns>
        public IAsyncResult BeginRecoverBlock(AsyncCallback callback, object state)
        {
            return Async<Velvarel.Control.Client.Pipeline.Upload.BlockRecoveryStatistics>.BeginExecute(this.RecoverBlock, callback, state);
        }

        /// <summary>
        /// Finishes the request for <see cref="BeginRecoverBlock"/>.
        /// </summary>
        /// <param name="result">The <see cref="IAsyncResult"/> returned with the initial request.</param>
        public void EndRecoverBlock(IAsyncResult result)
        {
            Async.EndExecute(result);
        }

        void IVelvarelClientEvents.OnFileStarting(FileItemEventArgs args)
        {
            var filestartingHandler = FileStarting;
            if (filestartingHandler != null)
            {
                filestartingHandler(this, args);
            }
        }

        void IVelvarelClientEvents.OnFileTransferring(FileItemEventArgs args)
        {
            var fileTransferringHandler = FileTransferring;
            if (fileTransferringHandler != null)
            {
                fileTransferringHandler(this, args);
            }
        }

        void IVelvarelClientEvents.OnFileStopped(FileItemEventArgs args)
        {
            var fileStoppedHandler = FileStopped;
            if (fileStoppedHandler != null)
            {
                fileStoppedHandler(this, args);
            }
        }

        void IVelvarelClientEvents.OnBlockStarting(BlockItemEventArgs args)
        {
            var blockStartingHandler = BlockStarting;
            if (blockStartingHandler != null)
            {
                blockStartingHandler(this, args);
            }
        }

        void IVelvarelClientEvents.OnBlockFragmentsReady(BlockItemEventArgs args)
        {
            var blockFragsReadyHandler = BlockFragmentsReady;
            if (blockFragsReadyHandler != null)
            {
                blockFragsReadyHandler(this, args);
            }
        }

        void IVelvarelClientEvents.OnBlockStopped(BlockItemEventArgs args)
        {
            var blockStoppedHandler = BlockStopped;
            if (blockStoppedHandler != null)
            {
                blockStoppedHandler(this, args);
            }
        }

        void IVelvarelClientEvents.OnFragmentStarting(FragmentItemEventArgs args)
        {
            var fragStartingHandler = FragmentStarting;
            if (fragStartingHandler != null)
            {
                fragStartingHandler(this, args);
            }
        }

        void IVelvarelClientEvents.OnFragmentTransferring(FragmentItemEventArgs args)
        {
            var fragTransferringHandler = FragmentTransferring;
            if (fragTransferringHandler != null)
            {
                fragTransferringHandler(this, args);
            }
        }

        void IVelvarelClientEvents.OnFragmentStopped(FragmentItemEventArgs args)
        {
            var fragStoppedHandler = FragmentStopped;
            if (fragStoppedHandler != null)
            {
                fragStoppedHandler(this, args);
            }
        }

        /// <summary>
        /// Initializes the pipelines for upload and download.
        /// </summary>
        /// <param name="settings">The client settings to use, or null to use default settings.</param>
        internal static void InitializePipelines(VelvarelClientSettings settings = null)
        {
            lock (PipelineGuard)
            {
                if (stageManager == null)
                {
                    Log.Debug("Creating new StageManager.");
                    stageManager = new StageManager(settings);
                    allCancelled = false;
                    consecutiveHangsDetected = 0;
                    firstHangDetected = null;
                }

                if (settings != null)
                {
                    stageManager.UpdateSettings(settings);
                }
            }

            // Start an optional monitor to log pipeline state if we suspect a hang. The default period is 5 minutes.
            if (pipelineMonitorTimer == null)
            {
                int period = PipelineMonitorIntervalDefault;

                var monitorPeriod = System.Environment.GetEnvironmentVariable("VELVAREL_CLIENT_PIPELINE_MONITOR_INTERVAL");
                if (monitorPeriod != null)
                {
                    period = Convert.ToInt32(monitorPeriod);
                }

                ResetPipelineMonitorPeriod(period);
            }
        }

        internal static void DetectStageSnapshotHang(StageManager.Snapshot stageSnapshot)
        {
            if (stageSnapshot.IsHung)
            {
                if (consecutiveHangsDetected == 0)
                {
                    firstHangDetected = DateTime.UtcNow;
                    Log.WarnFormat("First pipeline hang detected at {0}.", firstHangDetected);
                }

                consecutiveHangsDetected++;
                if (consecutiveHangsDetected >= MinimumNumberOfHangs && firstHangDetected != null)
                {
                    if (DateTime.UtcNow.Subtract(firstHangDetected.Value).TotalMilliseconds > 15 * 60 * 1000)
                    {
                        Log.WarnFormat("Pipeline hang threshold exceeded, current count={0}, first detected={1}",
                            consecutiveHangsDetected, firstHangDetected);
                        var hangHandler = PipelineHangDetected;
                        if (hangHandler != null)
                        {
                            hangHandler(null, EventArgs.Empty);
                        }

                        consecutiveHangsDetected = 0;
                        firstHangDetected = null;
                    }
                }
            }
            else
            {
                consecutiveHangsDetected = 0;
                firstHangDetected = null;
            }
        }

        private static void ResetPipelineMonitorPeriod(int period)
        {
            lock (PipelineGuard)
            {
                if (period > 0)
                {
                    if (pipelineMonitorTimer == null)
                    {
                        pipelineMonitorTimer = new Timer(MonitorPipelines, null, period, period);
                    }
                    else
                    {
                        pipelineMonitorTimer.Change(period, period);
                    }
                }
                else if (pipelineMonitorTimer != null)
                {
                    pipelineMonitorTimer.Change(-1, -1);
                    pipelineMonitorTimer.Dispose();
                    pipelineMonitorTimer = null;
                }
            }
        }

        private static void MonitorPipelines(object unused)
        {
            if (Interlocked.CompareExchange(ref isMonitoringPipelines, 1, 0) != 0)
            {
                return;
            }

            try
            {
                var stageSnapshot = TakeStageSnapshot();
                if (stageSnapshot == null)
                {
                    return;
                }

                LogStageSnapshot(stageSnapshot);
                DetectStageSnapshotHang(stageSnapshot);
            }
            finally
            {
                Interlocked.Exchange(ref isMonitoringPipelines, 0);
            }
        }

        private static StageManager.Snapshot TakeStageSnapshot()
        {
            var sm = stageManager;
            if (sm == null)
            {
                return null;
            }

            return sm.TakeSnapshot();
        }

        private static void LogStageSnapshot(StageManager.Snapshot stageSnapshot, bool includeEmptyStages = false)
        {
            try
            {
                if (!stageSnapshot.UploadStagesEmpty || includeEmptyStages)
                {
                    Log.InfoFormat("upload pipeline state--{0}{1}", Environment.NewLine, stageSnapshot.GetUploadStageDisplay(includeEmptyStages));
                }

                if (!stageSnapshot.DownloadStagesEmpty || includeEmptyStages)
                {
                    Log.InfoFormat("download pipeline state--{0}{1}", Environment.NewLine, stageSnapshot.GetDownloadStageDisplay(includeEmptyStages));
                }
            }
            catch (Exception e)
            {
                ExceptionLogger.ErrorWithException(Log, e, "failed to log stage snapshots");
            }
        }

        private static string GetUserAgentString()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            var entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly != null)
            {
                var appName = entryAssembly.GetName();
                return String.Format("{0}/{1} VelvarelClient/{2}", appName.Name, appName.Version, version);
            }

            return "VelvarelClient/" + version;
        }

        private IEnumerator<IAsyncResult> UploadFile(Async outer,
            Stream sourceStream, string filePath, long fileSize,
            Folder folder,
            string remoteRelativePath, byte[] fileChecksum,
            IDictionary<uint, byte[]> blockValidationHashes = null, ItemSyncInfo syncInfo = null)
        {
            Func<Stream> getSource = () => sourceStream ?? FS.File.Open(filePath, FS.FileMode.Open, FS.FileAccess.Read, FS.FileShare.Read);
            var uploadItem = new FolderItem() { RelativePath = remoteRelativePath, Size = filePath != null ? new FS.FileInfo(filePath).Length : fileSize };
            yield return this.cloudClient.BeginInitiateFileUpload(folder.Id, remoteRelativePath, outer.Callback, null, uploadItem.Size);
            var uploadToken = this.cloudClient.EndInitiateFileUpload(outer.DequeueAsyncResult());
            uploadItem.FileUploadToken = uploadToken.FileUploadId;

            var completeRequest = new FileCompleteRequest() { Size = uploadItem.Size, Checksum = uploadItem.Size > 0L ? fileChecksum : null, SyncInfo = syncInfo };
            if (uploadItem.Size > 0)
            {
                // tell the stage manager to notify the callback on cancellation, etc. so we can bail and issue new callbacks
                // based on outer.AsyncResult.
                var jobOuter = new AsyncResult(outer.Callback);
                var fileUploadJob = new FileUploadJob(this.cloudClient, folder.Id, folder.EncryptionKey, uploadItem, uploadToken, getSource, blockValidationHashes, jobOuter, this.UploadFileCache, StageManager, this);
                string tokenKey = folder.Id + remoteRelativePath;
                lock (this.uploadTokens)
                {
                    this.uploadTokens.Add(tokenKey, jobOuter);
                }

                try
                {
                    StageManager.RegisterCancelableJob(jobOuter, fileUploadJob);
                    StageManager.FragmentUploadGenerationStage.BeginEnqueueBlocking(fileUploadJob, outer.Callback, null);

                    yield return null;
                    var item = outer.DequeueAsyncResult();

                    // the job may finish (e.g. when cancelled) before the enqueue completes; wait for the other callback.
                    if (!ReferenceEquals(item, jobOuter))
                    {
                        StageManager.FragmentUploadGenerationStage.EndEnqueueBlocking(item);
                        yield return null;
                        outer.DequeueAsyncResult();
                    }
                    else
                    {
                        yield return null;
                        StageManager.FragmentUploadGenerationStage.EndEnqueueBlocking(outer.DequeueAsyncResult());
                    }

                    try
                    {
                        // re-throw whatever exceptions the upload job received.
                        jobOuter.EndInvoke();

                        // plumb the block hashes to the final request
                        completeRequest.BlockHashes = fileUploadJob.OrderedBlockHashes;
                    }
                    catch (InvalidDataException e)
                    {
                        throw new VelvarelClientException(remoteRelativePath, e, VelvarelClientException.Reason.SourceChanged);
                    }
                    catch (FileNotFoundException e)
                    {
                        throw new VelvarelClientException(remoteRelativePath, e, VelvarelClientException.Reason.SourceNotFound);
                    }
                }
                finally
                {
                    var stageManagerLocalVar = stageManager;
                    if (stageManagerLocalVar != null)
                    {
                        stageManagerLocalVar.DeregisterCancelableJob(jobOuter);
                    }

                    lock (this.uploadTokens)
                    {
                        this.uploadTokens.Remove(tokenKey);
                    }
                }
            }
            else
            {
                uploadItem.TransferStatus = FolderItemTransferStatus.Completed;
            }

            // Complete the file upload
            if (uploadItem.TransferStatus == FolderItemTransferStatus.Unknown)
            {
                yield return this.cloudClient.BeginCompleteFileUpload(folder.Id, uploadToken.FileUploadId, completeRequest, outer.Callback, null);
                this.cloudClient.EndCompleteFileUpload(outer.DequeueAsyncResult());
            }
        }

        private IEnumerator<IAsyncResult> DownloadFile(Async<FileDownloadResult> outer,
            Folder folder, string remoteRelativePath, string localFilePath)
        {
            // tell the stage manager to notify the callback on cancellation, etc. so we can bail and issue new callbacks
            // based on outer.AsyncResult.
            var jobOuter = new AsyncResult(outer.Callback);
            var download = new FileFetchAndDownloadJob(
                this.cloudClient, folder.Id, folder.EncryptionKey, remoteRelativePath, this.DownloadFileCache, StageManager, this, () => this.IsCancelled, jobOuter);
            string tokenKey = folder.Id + remoteRelativePath;
            lock (this.downloadJobs)
            {
                this.downloadJobs.Add(tokenKey, download);
            }

            try
            {
                StageManager.RegisterCancelableJob(jobOuter, download);
                StageManager.FileInitDownloadStage.BeginEnqueueBlocking(download, outer.Callback, null);

                yield return null;
                var item = outer.DequeueAsyncResult();

                // the job may finish (e.g. when cancelled) before the enqueue completes; wait for the other callback.
                if (!ReferenceEquals(item, jobOuter))
                {
                    StageManager.FileInitDownloadStage.EndEnqueueBlocking(item);
                    yield return null;
                    outer.DequeueAsyncResult();
                }
                else
                {
                    yield return null;
                    StageManager.FileInitDownloadStage.EndEnqueueBlocking(outer.DequeueAsyncResult());
                }

                // re-throw whatever exceptions the download job received.
                jobOuter.EndInvoke();
            }
            finally
            {
                var stageManagerLocalVar = stageManager;
                if (stageManagerLocalVar != null)
                {
                    stageManagerLocalVar.DeregisterCancelableJob(jobOuter);
                }

                lock (this.downloadJobs)
                {
                    this.downloadJobs.Remove(tokenKey);
                }
            }

            // move the file where it's supposed to be
            FS.File.Move(download.DownloadJob.StoredPath, localFilePath);

            // pass the checksum and block hashes back to the caller
            outer.Return = new FileDownloadResult()
                {
                    FileChecksum = download.DownloadJob.Checksum,
                    BlockHashes = download.DownloadJob.BlockValidationHashes
                };
        }

        private IEnumerator<IAsyncResult> RecoverFile(Async<Velvarel.Control.Client.Pipeline.Upload.FileRecoveryStatistics> outer, string filePath, Folder folder, string relativePath, SortedDictionary<uint, FileRecoveryBlockInfo> blockValidationInfo)
        {
            Func<Stream> getSource = () => FS.File.Open(filePath, FS.FileMode.Open, FS.FileAccess.Read, FS.FileShare.Read);

            // tell the stage manager to notify the callback on cancellation, etc. so we can bail and issue new callbacks
            // based on outer.AsyncResult.
            var jobOuter = new AsyncResult(outer.Callback);
            try
            {
                var fileRecoveryJob = new FileRecoveryJob(this.cloudClient, folder.Id, folder.EncryptionKey, new FS.FileInfo(filePath).Length, relativePath, getSource, blockValidationInfo, jobOuter, this.UploadFileCache, StageManager, this);
                StageManager.RegisterCancelableJob(jobOuter, fileRecoveryJob);

                yield return StageManager.FragmentRecoveryGenerationStage.BeginEnqueueBlocking(fileRecoveryJob, outer.Callback, null);

                StageManager.FragmentRecoveryGenerationStage.EndEnqueueBlocking(outer.DequeueAsyncResult());

                yield return null;
                var innerAsyncResult = (AsyncResult)outer.DequeueAsyncResult();
                try
                {
                    innerAsyncResult.EndInvoke();
                }
                catch (Exception e)
                {
                    ExceptionLogger.InfoWithException(Log, e, "Failed to recover file {0} in folder {1}.", relativePath, folder.Id);
                    throw;
                }

                // pass the recovery statistics back to the caller
                outer.Return = fileRecoveryJob.CurrentStatistics;
            }
            finally
            {
                var manager = stageManager;
                if (manager != null)
                {
                    manager.DeregisterCancelableJob(jobOuter);
                }
            }
        }

        private IEnumerator<IAsyncResult> RecoverBlock(Async<Velvarel.Control.Client.Pipeline.Upload.BlockRecoveryStatistics> outer)
        {
            // tell the stage manager to notify the callback on cancellation, etc. so we can bail and issue new callbacks
            // based on outer.AsyncResult.
            var jobOuter = new AsyncResult(outer.Callback);
            using (var blockRecoveryJob =
                new Velvarel.Control.Client.Pipeline.BlockRecoveryJob(this.cloudClient, this.UploadFileCache,
                    StageManager, () => this.IsCancelled, this, jobOuter))
            {
                StageManager.RegisterCancelableJob(jobOuter, blockRecoveryJob);
                try
                {
                    yield return StageManager.BlockRecoveryInitStage.BeginEnqueueBlocking(blockRecoveryJob, outer.Callback, null);
                    StageManager.BlockRecoveryInitStage.EndEnqueueBlocking(outer.DequeueAsyncResult());

                    yield return null;
                    var innerAsyncResult = (AsyncResult)outer.DequeueAsyncResult();
                    try
                    {
                        innerAsyncResult.EndInvoke();
                    }
                    catch (Exception e)
                    {
                        if (ExceptionUtil.IsFatal(e))
                        {
                            throw;
                        }

                        // it's OK for one block to fail; the calling code will sort out what's been recovered and not
                        Log.InfoFormat("Failed to recover the next block. {0}", e);
                    }
                }
                finally
                {
                    var manager = stageManager;
                    if (manager != null)
                    {
                        manager.DeregisterCancelableJob(jobOuter);
                    }
                }

                outer.Return = blockRecoveryJob.CurrentStatistics;
            }

            Log.InfoFormat("done recovering block");
        }
        

        /// <summary>
        /// Used by the recovery process to return a checksum and validation hashes for the current download.
        /// </summary>
        public class FileDownloadResult
        {
            /// <summary>
            /// Gets the checksum.
            /// </summary>
            public byte[] FileChecksum { get; set; }

            /// <summary>
            /// Gets the block hashes.
            /// </summary>
            public IList<byte[]> BlockHashes { get; set; }
        }
    }
}
