/*
 * Recovers a file by re-uploading only the blocks listed in a sorted map of block numbers to
 * expected hashes, committing each as an optimistic-recovery block under the folder ID and a hash
 * of the remote path. CreateBlockJob makes one job per listed number and tracks it in the shared
 * PendingBlocks map under Guard. The success, failure and cancel callbacks update the counters
 * under the lock, ask the base class whether the file is finished, and call SetComplete outside
 * the lock when it is.
 */
using System;

using log4net;
using System.Collections.Generic;

using Velvarel.Control.Client.Model;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.Seda;
using Velvarel.Storage.Node;

namespace Velvarel.Control.Client.Pipeline.Upload
{
  internal class FileRecoveryJob : FileUploadContext
  {
    #region Constructors
    public FileRecoveryJob(ICloudControlClient cloudClient, ulong folderId, byte[] encryptionKey, long fileSize, string remoteRelativePath, Func<System.IO.Stream> sourceRetriever,
      SortedDictionary<uint, FileRecoveryBlockInfo> blockValidationInfo, AsyncResult completionToken, IFileCache cacheRoot, StageManager stageManager, IVelvarelClientEvents events)
        : base(cloudClient, folderId, encryptionKey, new FolderItem {RelativePath = remoteRelativePath, Size = fileSize}, sourceRetriever, completionToken, cacheRoot, stageManager, events, true)
    {
      // The base class deletes this per-file block cache once every block has finished.
      BlockCache = CacheRoot.CreateChild(ShortName + "recovery.blocks");
      BlockValidationInfo = blockValidationInfo;
      // Counts down as block jobs are created; reaching zero marks the final block and is one
      // condition of IsJobCompleted.
      BlocksRemaining = blockValidationInfo.Count;
      PathHash = FilePath.GetPathHash(remoteRelativePath);

      this.stats = new FileRecoveryStatistics { RecoveryBlocks = blockValidationInfo.Count };
    }
    #endregion

    #region Properties
    public byte[] PathHash { get; private set; }
    public SortedDictionary<uint, FileRecoveryBlockInfo> BlockValidationInfo { get; private set; }
    /// <summary>
    /// Holds the job created when BlocksRemaining hits zero; the commit compares against it by
    /// reference to tell the server which block is last.
    /// </summary>
    public BlockUploadJob FinalBlock { get; private set; }

    /// <summary>
    /// Builds a fresh snapshot on each call; RecoverySucceeded is true whenever no block has failed
    /// or been cancelled, so it can read true while blocks are still pending.
    /// </summary>
    public FileRecoveryStatistics CurrentStatistics
    {
      get
      {
        return new FileRecoveryStatistics
        {
          BlocksSucceeded = BlocksSucceeded,
          BlocksFailed = BlocksFailed,
          BlocksCancelled = BlocksCancelled,
          BlocksSkipped = stats.BlocksSkipped,
          RecoveryBlocks = stats.RecoveryBlocks,
          RecoverySucceeded = BlocksFailed == 0 && BlocksCancelled == 0
        };
      }
    }

    public int BlocksRemaining { get; private set; }

    public override TransferReason UploadReason
    {
      get
      {
        return TransferReason.OptimisticRecovery;
      }
    }

    protected override bool IsJobCompleted
    {
      get
      {
        // The CompletionToken check keeps a late callback from completing an already completed
        // file a second time.
        return PendingBlocks.Count == 0 && BlocksRemaining == 0 && !CompletionToken.IsCompleted;
      }
    }
    #endregion

    #region Fields
    private static readonly ILog log = LogManager.GetLogger(typeof(FileRecoveryJob));
    private FileRecoveryStatistics stats;
    #endregion

    #region Methods
    /// <summary>
    /// The first call moves a waiting job to Uploading and raises OnFileStarting, and a cancelled
    /// job throws. A null result means the job is no longer uploading or the number isn't listed
    /// for recovery. A number already pending makes Add throw before BlocksRemaining changes. With
    /// three listed blocks, the third accepted call takes BlocksRemaining from 1 to 0 and becomes
    /// FinalBlock.
    /// </summary>
    public BlockUploadJob CreateBlockJob(uint number, ulong blockId, uint size, long offset, BlockFormat format)
    {
      if (CurrentUploadState == FileUploadState.Waiting)
      {
        SetState(FileUploadState.Uploading);
        Events.OnFileStarting(ToFileItemEventArgs());
      }
      else if (CurrentUploadState == FileUploadState.Cancelled)
      {
        throw new OperationCanceledException();
      }

      if (CurrentUploadState != FileUploadState.Uploading || !BlockValidationInfo.ContainsKey(number))
      {
        return null;
      }

      var hash = BlockValidationInfo[number].BlockHash;
      var uploadJob = new BlockUploadJob(this, number, size, offset, format, hash, BlockCache, StageManager, blockId);

      lock (Guard)
      {
        PendingBlocks.Add(number, uploadJob);

        if (--BlocksRemaining == 0)
        {
          FinalBlock = uploadJob;
        }
      }

      return uploadJob;
    }

    public override IDeferredEvent GetCommitBlockEvent(BlockUploadJob uploadJob, BlockUploadResult completeRequest)
    {
      // The begin step passes whether this job is FinalBlock, and the end step turns a commit
      // error into a block failure, so the counts and the completion check stay consistent.
      return new CloudClientDeferredEvent(
        (callback, state) => CloudClient.BeginCommitOptimisticRecoveryBlock(uploadJob.BlockId.Value, completeRequest, FolderId, PathHash, ReferenceEquals(FinalBlock, uploadJob), callback, state),
        result =>
        {
          try
          {
            CloudClient.EndCommitOptimisticRecoveryBlock(result);
            return uploadJob.CommitSucceeded();
          }
          catch (Exception e)
          {
            log.ErrorFormat("recover block upload failed for [{0}]: {1}.", uploadJob.LongName, e.Message);
            return BlockUploadFailed(uploadJob.BlockNumber, e);
          }
        });
    }

    /// <summary>
    /// The file-level exception goes into the completion check and becomes Failure if none is set
    /// yet; completion still waits for IsJobCompleted.
    /// </summary>
    public override IDeferredEvent UploadFailed(Exception failure)
    {
      bool completeFile;
      lock (Guard)
      {
        completeFile = TransitionUploadingIfComplete(failure);
      }

      if (completeFile)
      {
        SetComplete();
      }

      return null;
    }

    public override IDeferredEvent BlockUploadSucceeded(uint blockNumber, bool wasSkipped)
    {
      bool completeFile;
      lock (Guard)
      {
        // Results are still accepted after cancellation so that in-flight blocks drain from
        // PendingBlocks and the file can complete.
        if (CurrentUploadState != FileUploadState.Uploading && CurrentUploadState != FileUploadState.Cancelled)
        {
          return null;
        }

        BlockUploadJob uploadJob;
        if (!PendingBlocks.TryGetValue(blockNumber, out uploadJob))
        {
          return null; // this block has already been handled
        }

        PendingBlocks.Remove(blockNumber);
        BlocksSucceeded++;

        // A skipped block counts as a success as well; the skip tally only feeds the statistics.
        if (wasSkipped)
        {
          stats.BlocksSkipped++;
          log.DebugFormat("skipped block {0} of file {1}", blockNumber, ShortName);
        }

        completeFile = TransitionUploadingIfComplete();
      }

      if (completeFile)
      {
        SetComplete();
      }

      return null;
    }

    public override IDeferredEvent BlockUploadFailed(uint blockNumber, Exception error = null)
    {
      bool completeFile;
      lock (Guard)
      {
        // Once the job is cancelled, a failure report is counted as a cancellation; any other
        // non-uploading state ignores it.
        if (CurrentUploadState != FileUploadState.Uploading)
        {
          if (CurrentUploadState == FileUploadState.Cancelled)
          {
            BlockUploadCancelled(blockNumber);
          }
          return null;
        }

        BlockUploadJob uploadJob;
        if (!PendingBlocks.TryGetValue(blockNumber, out uploadJob))
        {
          return null; // this block has already been handled
        }

        PendingBlocks.Remove(blockNumber);
        BlocksFailed++;
        completeFile = TransitionUploadingIfComplete(error);
      }

      if (completeFile)
      {
        SetComplete();
      }

      return null;
    }

    public override void BlockUploadCancelled(uint blockNumber)
    {
      bool completeFile;
      lock (Guard)
      {
        BlockUploadJob uploadJob;
        if (!PendingBlocks.TryGetValue(blockNumber, out uploadJob))
        {
          return; // this block has already been handled
        }

        PendingBlocks.Remove(blockNumber);
        BlocksCancelled++;
        completeFile = TransitionUploadingIfComplete();
      }

      if (completeFile)
      {
        SetComplete();
      }
    }

    protected override void CancelBlocks()
    {
      List<BlockUploadJob> pendingUploads;
      lock (Guard)
      {
        // Zeroing the countdown lets IsJobCompleted become true once the current pending blocks
        // drain, even if some listed blocks were never created.
        BlocksRemaining = 0;
        // The pending jobs are copied under the lock and cancelled outside it, so Guard isn't held
        // while each job cancels and PendingBlocks can change during the loop.
        pendingUploads = new List<BlockUploadJob>(System.Linq.Enumerable.Select(PendingBlocks, e => e.Value));
      }

      foreach (var u in pendingUploads)
      {
        u.Cancel();
      }
    }
    #endregion
  }

  public class FileRecoveryStatistics
  {
    public bool RecoverySucceeded { get; internal set; }

    public int RecoveryBlocks { get; internal set; }

    public int BlocksSucceeded { get; internal set; }

    public int BlocksSkipped { get; internal set; }

    public int BlocksFailed { get; internal set; }

    public int BlocksCancelled { get; internal set; }
  }
}
