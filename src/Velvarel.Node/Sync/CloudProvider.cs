/*
 * Acts as the cloud folder's side of a sync engine. Knowledge and change batches come from cloud
 * control; batches are paged by remembering where the last one ended, and each batch hands out a
 * FileLoader that reads items back. ApplyChangeBatch reads the cloud's knowledge once and then
 * passes each item through ApplyItem and ApplyChange. ApplyChange compares the local change with
 * the cloud item at the same path, picks an outcome and calls the client or cloud control to carry
 * it out. A failed item is skipped and removed from the batch knowledge, and a termination helper
 * decides whether the whole sync is cancelled. The provider and its loaders share one cancel flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using log4net;
using Velvarel.Control.Client;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.Rest;
using Velvarel.Core.Synchronization;

namespace Velvarel.Node.Sync
{
    /// <summary>
    /// The cloud folder's side of a sync: its knowledge and change batches come from cloud control's sync calls,
    /// file contents go up and come down through the client's upload and download pipelines.
    /// </summary>
    public class CloudProvider : SyncProvider
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(CloudProvider));

        private readonly VelvarelClient client;
        private readonly ulong folderId;
        private readonly ISyncTerminationHelper syncTerminationHelper;
        /// <summary>
        /// Loaded by Initialize. Upload and the loader's downloads both pass it to the client, so
        /// Initialize has to run before a batch is applied or downloaded.
        /// </summary>
        private Folder folder;
        /// <summary>
        /// The next batch starts at the id after this one. It is null before the first batch and
        /// after the last one, so the following pass starts again at ItemId.MinValue.
        /// </summary>
        private ItemId? lastBatchEndingId;
        /// <summary>
        /// Set by Cancel and by FileLoader.Cancel. It is read before each item is applied and
        /// before the batch knowledge is sent.
        /// </summary>
        private bool cancelled;
        /// <summary>
        /// Passed by reference to the termination helper, which can keep a count across all failed
        /// items of this provider.
        /// </summary>
        private int cloudControlErrorCount;

        public CloudProvider(VelvarelClient client, ulong folderId, ISyncTerminationHelper syncTerminationHelper = null)
        {
            this.client = client;
            this.folderId = folderId;
            // Without a helper from the caller, the default SyncTerminationHelper decides when
            // failures end the sync.
            this.syncTerminationHelper = syncTerminationHelper ?? new SyncTerminationHelper();
        }

        private ICloudControlClient CloudControl
        {
            get { return client.CloudControlClient; }
        }

        /// <summary>
        /// Runs only once; later calls keep the folder fetched by the first call.
        /// </summary>
        public override void Initialize()
        {
            if (!IsInitialized)
            {
                folder = client.GetFolder(folderId);
                IsInitialized = true;
            }
        }

        /// <summary>
        /// Only sets the flag. A running ApplyChangeBatch notices it at its next item.
        /// </summary>
        public override void Cancel(Action progressAction = null)
        {
            cancelled = true;
        }

        public override SyncParameters GetSyncParameters()
        {
            ThrowIfDisposed();
            // Blocks until cloud control answers, because End is called right after Begin.
            return CloudControl.EndGetSyncParameters(CloudControl.BeginGetSyncParameters(folderId, null, null));
        }

        public override ChangeBatchOrdered GetChangeBatch(SyncSummary targetSummary, int batchSize, SyncEvents events, out IFileLoader fileLoader)
        {
            ThrowIfDisposed();
            var parameters = new GetChangesParameters
            {
                StartingId = lastBatchEndingId.HasValue ? lastBatchEndingId.Value.IncrementByOne() : ItemId.MinValue,
                BatchSize = batchSize,
                TargetSummary = targetSummary
            };

            ChangeBatchOrdered batch = CloudControl.EndGetChanges(CloudControl.BeginGetChanges(folderId, parameters, null, null)).Batch;
            // On the last batch this is reset to null, so the next call starts from the first item
            // again.
            lastBatchEndingId = batch.IsLastBatch ? (ItemId?)null : batch.EndingId;

            if (batch.Changes.Count > 0)
            {
                events.OnItemsDetected(new ItemsDetectedEventArgs { ItemsDetected = batch.Changes.Count });
            }

            // A new loader is created for each batch. It reads through this provider's client,
            // folder and cancel flag.
            fileLoader = new FileLoader(this);
            return batch;
        }

        /// <summary>
        /// Writes the local changes of the batch to the cloud folder, then tells cloud control the batch's knowledge.
        /// A change the cloud made meanwhile is reported as a conflict and left out of that knowledge: the next
        /// download brings it to the local side, where the policy resolves it.
        /// </summary>
        public override void ApplyChangeBatch(ChangeBatchOrdered batch, ConflictResolutionPolicy policy, IFileLoader loader, SyncEvents events, ISyncCancel syncCancelToken)
        {
            ThrowIfDisposed();
            // The cloud's knowledge is fetched once per batch, and every item of the batch is
            // checked against that one copy.
            SyncSummary cloudSummary = GetSyncParameters().Summary;

            // A deleted subfolder goes last, deepest first, once its deleted contents are gone from the cloud folder
            var delayedSubfolderDeletes = new List<ItemVersion>();
            foreach (ItemVersion item in batch.Changes)
            {
                // In this first pass, subfolder deletions are collected in the list rather than
                // applied.
                ApplyItem(item, batch, cloudSummary, policy, loader, events, syncCancelToken, delayedSubfolderDeletes);
            }

            delayedSubfolderDeletes.Reverse();
            foreach (ItemVersion item in delayedSubfolderDeletes)
            {
                // Passing null means these deletions are applied now instead of being collected
                // again.
                ApplyItem(item, batch, cloudSummary, policy, loader, events, syncCancelToken, null);
            }

            // The knowledge is sent only if no cancel came. A cancel during the items throws
            // before this point, so the cloud's knowledge stays as it was.
            if (!cancelled)
            {
                CloudControl.EndApplyBatchSummary(CloudControl.BeginApplyBatchSummary(folderId, batch.BatchSummary, null, null));
            }
        }

        private void ApplyItem(ItemVersion item, ChangeBatchOrdered batch, SyncSummary cloudSummary, ConflictResolutionPolicy policy, IFileLoader loader, SyncEvents events, ISyncCancel syncCancelToken, List<ItemVersion> delayedSubfolderDeletes)
        {
            if (cancelled)
            {
                // This is thrown before the try block, so it leaves ApplyChangeBatch instead of
                // being counted as a skipped item.
                throw new OperationCanceledException("cloud provider apply change batch cancelled");
            }

            var job = new ItemApplyJob { ItemMetadata = item };
            try
            {
                // If the loader fails here, SourceItem stays null and the catch block builds a
                // minimal change from the id and version.
                job.SourceItem = loader.GetItem(item, null, true);
                if (delayedSubfolderDeletes != null && job.SourceItem.IsSubFolder && job.SourceItem.IsTombstone)
                {
                    delayedSubfolderDeletes.Add(item);
                    return;
                }

                events.OnItemApplying(new ItemApplyingEventArgs(job.SourceItem));

                if (ApplyChange(job.SourceItem, item, cloudSummary, batch.BatchSummary, policy, loader, events))
                {
                    events.OnItemApplied(new ItemAppliedEventArgs(job.SourceItem));
                }
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex))
                {
                    throw;
                }

                job.Failure = ex;
                var skipped = job.SourceItem ?? new ItemChange { Id = item.Id, ChangeVersion = item.ChangeVersion };
                // A change that moved on at the source or a client error counts as
                // ChangedOnSource; any other failure counts as an I/O error.
                var reason = ex is ItemChangedException || ex is VelvarelClientException ? SkipReason.ChangedOnSource : SkipReason.IOError;
                events.OnItemSkipped(new ItemSkippedEventArgs(skipped, reason, ex));
                // Excluding the item keeps the knowledge sent at the end from covering it, so a
                // later sync offers it again.
                batch.BatchSummary.Exclude(item.Id);

                var termination = syncTerminationHelper.ShouldTerminate(job, Log, ref cloudControlErrorCount);
                if (termination != SyncTerminationReason.Continue)
                {
                    // The helper's verdict cancels the whole sync, not just this item.
                    syncCancelToken.Cancel(termination, null);
                }
            }
        }

        /// <returns>Whether the change was written to the cloud folder.</returns>
        private bool ApplyChange(ItemChange source, ItemVersion item, SyncSummary cloudSummary, SyncSummary batchSummary, ConflictResolutionPolicy policy, IFileLoader loader, SyncEvents events)
        {
            // the cloud's item at the same path, as the local side takes its target: a changed file has a new item id
            ItemChange target = GetCloudItem(source.RelativePath);
            // The outcome comes from weighing the batch's knowledge and the source change against
            // the cloud's knowledge, the cloud item and the policy.
            var outcome = SyncChangeApplier.GetChangeOutcome(batchSummary, source, cloudSummary, target, policy);
            Log.DebugFormat("Change outcome is '{0}' for cloud folder {1}, source = {2}, cloud = {3}", outcome, folderId, source, target);

            // Carries the local item's identity and versions to the cloud. LastChangeVersion is
            // null when no cloud item exists at the path.
            var syncInfo = new ItemSyncInfo
            {
                ItemId = source.Id,
                CreationVersion = source.CreationVersion,
                ChangeVersion = source.ChangeVersion,
                ModifiedTimeUtc = source.ModifiedTimeUtc,
                Summary = item.ItemSummary,
                LastChangeVersion = target != null ? target.ChangeVersion : (VersionElement?)null
            };

            switch (outcome)
            {
                case ChangeOutcome.Ignore:
                    // The cloud already holds this change, so nothing is written and the caller
                    // raises no applied event.
                    events.OnItemSkipped(new ItemSkippedEventArgs(source, SkipReason.ChangeAlreadyApplied, null));
                    return false;
                case ChangeOutcome.Create:
                case ChangeOutcome.Update:
                case ChangeOutcome.Replace:
                    // Create, update and replace all write the full item: a subfolder is created,
                    // a file's contents are uploaded.
                    if (source.IsSubFolder)
                    {
                        client.CreateSubFolder(folderId, source.RelativePath, syncInfo);
                    }
                    else
                    {
                        Upload(source, loader, syncInfo);
                    }

                    return true;
                case ChangeOutcome.DeleteAndSaveTombstone:
                case ChangeOutcome.ReplaceWithTombstone:
                    if (source.IsSubFolder)
                    {
                        client.DeleteSubFolder(folderId, source.RelativePath, false, syncInfo);
                    }
                    else
                    {
                        client.DeleteFile(folderId, source.RelativePath, syncInfo);
                    }

                    return true;
                case ChangeOutcome.SaveTombstone:
                    // Records the deletion in cloud control without deleting anything in the cloud
                    // folder.
                    CloudControl.EndSaveTombstone(CloudControl.BeginSaveTombstone(folderId, source.RelativePath, source.IsSubFolder, syncInfo, null, null));
                    return true;
                case ChangeOutcome.ReplaceMetadata:
                    // Only the sync information of the cloud item found at the path changes; the
                    // item is addressed by its id.
                    CloudControl.EndUpdateSyncItem(CloudControl.BeginUpdateSyncItem(folderId, target.Id, syncInfo, null, null));
                    return true;
                default:
                    // Any outcome not listed above is treated as a conflict.
                    events.OnItemConflicting(new ItemConflictingEventArgs(source));
                    batchSummary.Exclude(source.Id);
                    return false;
            }
        }

        private void Upload(ItemChange source, IFileLoader loader, ItemSyncInfo syncInfo)
        {
            Stream stream;
            // The contents come as a stream from the given loader. The using block disposes it
            // once the upload ends, whether the upload succeeds or fails.
            loader.GetItemContents(source, null, out stream);
            using (stream)
            {
                IDictionary<uint, byte[]> blockHashes = null;
                if (source.BlockHashes != null)
                {
                    // Each block hash is keyed by its position in the list, so hashes h0 and h1
                    // become {0: h0, 1: h1}.
                    blockHashes = source.BlockHashes.Select((hash, index) => new { hash, index }).ToDictionary(b => (uint)b.index, b => b.hash);
                }

                client.UploadFile(stream, source.Size, folder, source.RelativePath, source.Checksum, blockHashes, syncInfo);
            }
        }

        /// <summary>
        /// Returns null when cloud control answers Not Found; every other REST error propagates.
        /// </summary>
        private ItemChange GetCloudItem(string relativePath)
        {
            try
            {
                return ToItemChange(CloudControl.EndGetItemMetadata(CloudControl.BeginGetItemMetadata(folderId, relativePath, false, true, false, null, null)));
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

        private static ItemChange ToItemChange(ItemMetadata metadata)
        {
            // A missing size becomes -1.
            return metadata == null ? null : new ItemChange
            {
                Id = metadata.ItemId,
                RelativePath = metadata.RelativePath,
                IsSubFolder = metadata.IsSubFolder,
                IsTombstone = metadata.IsTombstone,
                Size = metadata.Size ?? -1,
                Checksum = metadata.Checksum,
                ModifiedTimeUtc = metadata.ModifiedTimeUtc,
                CreationVersion = metadata.CreationVersion,
                ChangeVersion = metadata.ChangeVersion
            };
        }

        /// <summary>
        /// Loads the cloud items of a batch: their metadata from cloud control, their contents through the download pipeline.
        /// </summary>
        private class FileLoader : IFileLoader
        {
            private readonly CloudProvider provider;

            public FileLoader(CloudProvider provider)
            {
                this.provider = provider;
            }

            public ItemChange GetItem(ItemVersion metadata, FairTokenBucket throttle = null, bool requireChecksum = true)
            {
                // Runs GetItemAsync to completion on the caller's thread.
                return Async<ItemChange>.Execute(ae => GetItemAsync(ae, metadata));
            }

            public IAsyncResult BeginGetItem(ItemVersion metadata, AsyncCallback callback, object state, FairTokenBucket throttle = null, bool requireChecksum = true)
            {
                return Async<ItemChange>.BeginExecute(ae => GetItemAsync(ae, metadata), callback, state);
            }

            public ItemChange EndGetItem(IAsyncResult result)
            {
                return Async<ItemChange>.EndExecute(result);
            }

            public void GetItemContents(ItemChange item, string destinationPath, out Stream stream, FairTokenBucket throttle = null)
            {
                EndGetItemContents(BeginGetItemContents(item, destinationPath, null, null, throttle), out stream);
            }

            public IAsyncResult BeginGetItemContents(ItemChange item, string destinationPath, AsyncCallback callback, object state, FairTokenBucket throttle = null)
            {
                // The download writes to destinationPath, and the caller's callback and state pass
                // straight through to the client.
                return provider.client.BeginDownloadFile(provider.folder, item.RelativePath, destinationPath, callback, state);
            }

            public void EndGetItemContents(IAsyncResult result, out Stream stream)
            {
                // Any non-fatal download error is wrapped, so callers see a single
                // retrieval-failure type.
                try
                {
                    provider.client.EndDownloadFile(result);
                }
                catch (Exception ex)
                {
                    if (ExceptionUtil.IsFatal(ex))
                    {
                        throw;
                    }

                    throw new ItemRetrieveFailedException("Failed to download item", ex);
                }

                // The stream is always null, so the contents reach the caller only through the
                // destination path given to BeginGetItemContents.
                stream = null;
            }

            public void MarkFileAsChanged(ItemChange file)
            {
                throw new NotSupportedException("The cloud folder's items change only through the sync calls.");
            }

            public void Cancel()
            {
                // Sets the owning provider's flag, which stops ApplyChangeBatch at its next item.
                provider.cancelled = true;
            }

            public void Dispose()
            {
            }

            /// <summary>
            /// An iterator run by Async: each yielded Begin call suspends it until outer.Callback
            /// fires, and DequeueAsyncResult then hands back that call's result.
            /// </summary>
            private IEnumerator<IAsyncResult> GetItemAsync(Async<ItemChange> outer, ItemVersion metadata)
            {
                var cloudControl = provider.CloudControl;
                yield return cloudControl.BeginGetSyncItem(provider.folderId, metadata.Id, outer.Callback, null);

                ItemMetadata item;
                try
                {
                    item = cloudControl.EndGetSyncItem(outer.DequeueAsyncResult());
                }
                catch (RestfulException e)
                {
                    // Not Found is treated like a missing item and ends in ItemChangedException
                    // below.
                    if (e.StatusCode != HttpStatusCode.NotFound)
                    {
                        throw;
                    }

                    item = null;
                }

                // An item that is gone, or whose change version differs from the batch's, fails
                // with ItemChangedException, which ApplyItem reports as ChangedOnSource.
                if (item == null || item.ChangeVersion != metadata.ChangeVersion)
                {
                    throw new ItemChangedException(string.Format(CultureInfo.InvariantCulture, "Item {0} is missing or has changed", metadata.Id));
                }

                outer.Return = ToItemChange(item);
            }
        }
    }
}
