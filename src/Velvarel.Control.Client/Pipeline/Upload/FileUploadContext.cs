/*
 * Base for file uploads: it holds the file's identity, the cloud client, the pending-block map and
 * the block counters, all guarded by one lock object, and moves the upload state from Waiting
 * through Uploading to Succeeded, Failed or Cancelled. Subclasses create the block jobs and report
 * each block's result. After updating counters under Guard they call
 * TransitionUploadingIfComplete, which decides the outcome and stamps the file record. On a true
 * result they call SetComplete outside the lock, which finishes the completion token and raises
 * OnFileStopped. Cancel moves the state and leaves cancelling in-flight blocks to the subclass.
 */
using System;
using System.Diagnostics;

using log4net;

using System.Collections.Generic;

using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.Seda;

namespace Velvarel.Control.Client.Pipeline.Upload
{
  internal abstract class FileUploadContext : Event, IFileUploadContext, ICancelableJob
  {
    #region Constructors
    /// <summary>
    /// The record is marked pending transfer at construction, and the completion token also serves
    /// as the cancel token.
    /// </summary>
    protected FileUploadContext(ICloudControlClient cloudClient, ulong folderId, byte[] encryptionKey, FolderItem fileRecord, Func<System.IO.Stream> sourceRetriever, AsyncResult completionToken, IFileCache cacheRoot, StageManager stageManager, IVelvarelClientEvents events, bool recovery)
    {
      CloudClient = cloudClient;
      FolderId = folderId;
      FileRecord = fileRecord;
      CryptoKey = encryptionKey;
      this.uploadSourceRetriever = sourceRetriever;
      Id = new FileUploadId(FileRecord.RelativePath, FileRecord.ChangeVersion);
      ShortName = Id.ShortName;
      CacheRoot = cacheRoot;
      CompletionToken = completionToken;
      CancelToken = CompletionToken;
      this.StageManager = stageManager;
      Events = events;

      Size = FileSize = FileRecord.Size;
      this.recovery = recovery;

      CurrentUploadState = FileUploadState.Waiting;
      Guard = new object();

      PendingBlocks = new Dictionary<uint, BlockUploadJob>();

      FileRecord.TransferStatus = FolderItemTransferStatus.PendingTransfer;
      // With an interval of 8, progress is reported on every eighth transferred fragment.
      TransferredFragmentReportInterval = 8;

      log.InfoFormat("upload{2} file ID is [{0}] for file path '{1}'", ShortName, Id.FilePath, this.recovery ? " recovery" : string.Empty);
    }
    #endregion

    #region Properties
    public ulong FolderId { get; private set; }
    public byte[] CryptoKey { get; private set; }
    public FolderItem FileRecord { get; private set; }
    public FileUploadId Id { get; private set; }

    public ulong UploadToken { get; protected set; }
    public long FileSize { get; private set; }

    public string ShortName { get; protected set; }
    public FileUploadState CurrentUploadState { get; protected set; }

    public Exception Failure { get; protected set; }

    public ICloudControlClient CloudClient { get; private set; }
    public IVelvarelClientEvents Events { get; private set; }

    public abstract TransferReason UploadReason { get; }

    #region Protected Properties
    protected abstract bool IsJobCompleted { get; }

    protected IFileCache CacheRoot { get; private set; }
    protected IFileCache BlockCache { get; set; }
    protected int BlocksSucceeded { get; set; }
    protected int BlocksFailed { get; set; }
    protected int BlocksCancelled { get; set; }
    protected uint TotalBlocks { get; set; }

    protected uint TotalFragments { get; set; }
    protected uint TransferredFragments { get; set; }
    protected uint TransferredFragmentReportInterval { get; set; }

    protected Dictionary<uint, BlockUploadJob> PendingBlocks { get; private set; }
    protected AsyncResult CompletionToken { get; private set; }
    protected StageManager StageManager { get; private set; }

    protected object Guard { get; private set; }
    #endregion

    #region Private Variables
    private static readonly ILog log = LogManager.GetLogger(typeof(FileUploadContext));
    private readonly Func<System.IO.Stream> uploadSourceRetriever;
    private readonly bool recovery;
    #endregion
    #endregion

    #region Methods
    /// <summary>
    /// Fills the fields shared by every item event; callers set type-specific fields afterward.
    /// </summary>
    public T CreateItemEventArgs<T>(Exception failure = null, bool cancelled = false) where T : BaseItemEventArgs, new()
    {
      var itemArgs = new T
                       {
                         Uploading = true,
                         FolderId = FolderId,
                         RelativePath = Id.FilePath,
                         Failure = failure,
                         Cancelled = cancelled,
                         Recovery = recovery,
                       };

      return itemArgs;
    }

    /// <summary>
    /// The state is checked under Guard, but the retriever runs after the lock is released. A
    /// cancelled upload throws, and a Succeeded or Failed upload returns null, so no new stream is
    /// opened for a finished file.
    /// </summary>
    public System.IO.Stream GetUploadSource()
    {
      lock (Guard)
      {
        if (CurrentUploadState != FileUploadState.Waiting && CurrentUploadState != FileUploadState.Uploading)
        {
          if (CurrentUploadState == FileUploadState.Cancelled)
          {
            throw new OperationCanceledException();
          }

          return null;
        }
      }

      return uploadSourceRetriever();
    }

    /// <summary>
    /// Progress fires only on multiples of the interval below the total. With 20 fragments and an
    /// interval of 8, events go out after fragments 8 and 16 but not after 20. Non-fatal handler
    /// exceptions are logged and swallowed, so a failing subscriber doesn't stop the transfer.
    /// </summary>
    public void FragmentIsTransferred(byte fragmentNumber)
    {
      bool reportTransfer;
      lock (Guard)
      {
        TransferredFragments++;
        reportTransfer = TransferredFragments < TotalFragments && TransferredFragments % TransferredFragmentReportInterval == 0;
      }

      if (reportTransfer)
      {
        try
        {
          Events.OnFileTransferring(ToFileItemEventArgs());
        }
        catch (Exception e)
        {
          if (ExceptionUtil.IsFatal(e))
          {
            throw;
          }

          log.ErrorFormat("Caught unhandled exception in OnFileTransferring event handler: {0}", e);
        }
      }
    }

    /// <summary>
    /// A waiting job only switches to Cancelled and runs the completion check. An uploading job
    /// logs its counts, switches to Cancelled, and then calls CancelBlocks outside the lock. Any
    /// finished or already cancelled state is left alone, so repeated calls change nothing.
    /// </summary>
    public void Cancel()
    {
      lock (Guard)
      {
        switch (CurrentUploadState)
        {
          case FileUploadState.Waiting:
            SetState(FileUploadState.Cancelled);
            TransitionUploadingIfComplete();
            return;

          case FileUploadState.Uploading:
            log.InfoFormat("cancelling file '{0}': block counts: {1} pending, {2} successful, {3} failed, {4} cancelled",
              Id.FilePath,
              PendingBlocks.Count,
              BlocksSucceeded,
              BlocksFailed,
              BlocksCancelled);

            SetState(FileUploadState.Cancelled);
            break;

          default:
            return;
        }
      }

      CancelBlocks();
    }

    public abstract IDeferredEvent UploadFailed(Exception failure);
    public abstract IDeferredEvent BlockUploadSucceeded(uint blockNumber, bool wasSkipped);
    public abstract IDeferredEvent BlockUploadFailed(uint blockNumber, Exception error);
    public abstract void BlockUploadCancelled(uint blockNumber);
    public abstract IDeferredEvent GetCommitBlockEvent(BlockUploadJob uploadJob, BlockUploadResult completeRequest);

    protected abstract void CancelBlocks();

    protected FileItemEventArgs ToFileItemEventArgs()
    {
      var itemArgs = CreateItemEventArgs<FileItemEventArgs>(Failure, CurrentUploadState == FileUploadState.Cancelled);
      itemArgs.FileSize = FileSize;
      itemArgs.BlockCount = TotalBlocks;
      itemArgs.FragmentCount = TotalFragments;
      itemArgs.TransferredFragmentCount = TransferredFragments;

      return itemArgs;
    }

    /// <summary>
    /// Logs and assigns only on an actual change; setting the current state again does nothing.
    /// </summary>
    protected void SetState(FileUploadState nextState)
    {
      if (CurrentUploadState != nextState)
      {
        log.DebugFormat("upload{3} file [{0}]: state: {1} --> {2}.", ShortName, CurrentUploadState, nextState, recovery ? " recovery" : string.Empty);
        CurrentUploadState = nextState;
      }
    }

    /// <summary>
    /// The completion token is finished with Failure (null on success) before OnFileStopped is
    /// raised, so waiters are released even if a handler throws. Non-fatal handler exceptions are
    /// only logged.
    /// </summary>
    protected void SetComplete()
    {
      if (log.IsDebugEnabled)
      {
        log.DebugFormat("file '{0}' completed{1}", Id.FilePath, Failure == null ? string.Empty : " (with error)");
      }

      CompletionToken.SetComplete(Failure, false);

      try
      {
        Events.OnFileStopped(ToFileItemEventArgs());
      }
      catch (Exception e)
      {
        if (ExceptionUtil.IsFatal(e))
        {
          throw;
        }

        log.ErrorFormat("Caught unhandled exception in OnFileStopped event handler: {0}", e);
      }
    }

    /// <summary>
    /// Every caller holds Guard. The method returns true only when the subclass reports
    /// IsJobCompleted, and the caller then runs SetComplete outside the lock.
    /// </summary>
    protected bool TransitionUploadingIfComplete(Exception error = null)
    {
      log.DebugFormat("checking file transition ({0}): pending={1}, failed={2}, cancelled={3}, succeeded={4}",
        error == null ? string.Empty : error.Message,
        PendingBlocks.Count,
        BlocksFailed,
        BlocksCancelled,
        BlocksSucceeded);

      if (IsJobCompleted)
      {
        // all block uploads have been completed, but the file-level task hasn't ended yet
        BlockCache.Delete();

        // Success needs the state still Uploading and no error from any source, so a cancelled
        // file never succeeds even if every block finished.
        if (CurrentUploadState == FileUploadState.Uploading && Failure == null && error == null && BlocksFailed == 0 && BlocksCancelled == 0)
        {
          FileRecord.TransferStatus = FolderItemTransferStatus.Completed;
          SetState(FileUploadState.Succeeded);
        }
        else
        {
          // A cancelled file keeps the Cancelled state, so the state still shows why it ended.
          if (CurrentUploadState == FileUploadState.Waiting || CurrentUploadState == FileUploadState.Uploading)
          {
            SetState(FileUploadState.Failed);
          }

          if (log.IsDebugEnabled)
          {
            log.Debug(FormatUploadFailure());
          }

          // An existing Failure is kept. Otherwise cancellation takes precedence over the passed
          // error, and the passed error over a generic count of failed and cancelled blocks.
          if (Failure == null)
          {
            if (CurrentUploadState == FileUploadState.Cancelled)
            {
              Failure = new OperationCanceledException();
            }
            else if (error != null)
            {
              Failure = error;
            }
            else
            {
              Failure = new FileUploadFailureException(Id, BlocksFailed, BlocksCancelled);
            }
          }

          // The reason defaults to a transfer error and is narrowed to NotFound or Modified by the
          // failure's exception type.
          FileRecord.TransferStatusReason = FolderItemTransferStatusReason.TransferError;

          if (Failure is System.IO.FileNotFoundException)
          {
            FileRecord.TransferStatusReason = FolderItemTransferStatusReason.NotFound;
          }

          if (Failure is System.IO.InvalidDataException)
          {
            FileRecord.TransferStatusReason = FolderItemTransferStatusReason.Modified;
          }

          FileRecord.TransferStatus = FolderItemTransferStatus.FailedClient;
        }

        return true;
      }

      return false;
    }

    private string FormatUploadFailure()
    {
      return string.Format("upload{4} file [{0}]: failed, block counts: {1} successful, {2} failed, {3} cancelled.",
        ShortName,
        BlocksSucceeded,
        BlocksFailed,
        BlocksCancelled,
        recovery ? " recovery" : string.Empty);
    }
    #endregion

    #region Inner Classes
    /// <summary>
    /// Used as the file's failure when blocks failed or were cancelled and no more specific
    /// exception was set; the message carries the short name and both counts.
    /// </summary>
    [Serializable]
    public class FileUploadFailureException : ApplicationException
    {
      #region Constructors
      public FileUploadFailureException(FileUploadId fileId, int failedBlockCount, int cancelledBlockCount)
        : base(string.Format("upload file [{0}] blocks not uploaded: {1} failed, {2} cancelled.", fileId.ShortName, failedBlockCount, cancelledBlockCount))
      {
        FileId = fileId;
      }
      #endregion

      #region Properties
      public FileUploadId FileId { get; private set; }
      #endregion
    }
    #endregion
  }
}
