/*
 * Synchronize resets the cancel state, initializes both providers and runs one session per
 * requested direction. Each session repeatedly asks the source for a batch of changes the target
 * lacks and hands it to the target with a per-batch translating loader, stopping at the last batch
 * or on cancellation. The engine passes itself to the target as its ISyncCancel. The first reason
 * given to Cancel is kept and returned by Synchronize. Provider callbacks arrive through
 * EngineEvents and are re-raised as the engine's own events on the calling thread, with the engine
 * as sender.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;

namespace Velvarel.Core.Synchronization
{
    /// <summary>
    /// A sync session between a local and a remote provider: each source's change batches, taken against what the
    /// target already knows, are translated into the target's replica keys and applied there.
    /// </summary>
    public class SyncEngine : ISyncCancel
    {
        /// <summary>
        /// The number of changes asked for in each GetChangeBatch call, unless the constructor is
        /// given another size.
        /// </summary>
        public const int DefaultBatchSize = 100;

        private static readonly ILog Log = LogManager.GetLogger(typeof(SyncEngine));

        private readonly SyncProvider localProvider;
        private readonly SyncProvider remoteProvider;
        private readonly ConflictResolutionPolicy policy;
        private readonly int batchSize;
        private readonly EngineEvents events;
        /// <summary>
        /// Guards cancelled and terminationReason so that a reset and a Cancel, or two Cancels,
        /// cannot interleave.
        /// </summary>
        private readonly object guard = new object();
        private bool cancelled;
        /// <summary>
        /// The reason from the first Cancel since the last reset; None when the run was not
        /// cancelled.
        /// </summary>
        private SyncTerminationReason terminationReason;

        public SyncEngine(SyncProvider localProvider, SyncProvider remoteProvider, ConflictResolutionPolicy policy, int batchSize = DefaultBatchSize)
        {
            this.localProvider = localProvider;
            this.remoteProvider = remoteProvider;
            this.policy = policy;
            this.batchSize = batchSize;
            // A single EngineEvents instance is passed to every GetChangeBatch and
            // ApplyChangeBatch call of every session.
            this.events = new EngineEvents(this);
        }

        public event EventHandler<StateChangedEventArgs> StateChanged;
        public event EventHandler<SyncTerminatedEventArgs> Terminated;
        public event EventHandler<SessionStartingEventArgs> SessionStarting;
        public event EventHandler<SessionEndingEventArgs> SessionEnding;
        public event EventHandler<ItemsDetectedEventArgs> ItemsDetected;
        public event EventHandler<ItemApplyingEventArgs> ItemApplying;
        public event EventHandler<ItemConflictingEventArgs> ItemConflicting;
        public event EventHandler<ItemSkippedEventArgs> ItemSkipped;
        public event EventHandler<ItemTransferringEventArgs> ItemTransferring;
        public event EventHandler<ItemAppliedEventArgs> ItemApplied;

        /// <summary>
        /// Runs the sessions of the given direction: cloud changes down first (so a name both sides changed is
        /// resolved locally by the policy), then local changes up.
        /// </summary>
        /// <returns>Why the sync ended early, or None.</returns>
        public SyncTerminationReason Synchronize(SyncDirection direction)
        {
            lock (this.guard)
            {
                // Resetting before each run keeps an earlier run's Cancel from stopping this one;
                // a Cancel that arrives after this point counts for this run.
                this.cancelled = false;
                this.terminationReason = SyncTerminationReason.None;
            }

            try
            {
                this.localProvider.Initialize();
                this.remoteProvider.Initialize();

                // Any direction except Upload runs the download session, and any except Download
                // runs the upload session. A direction that is neither therefore runs both,
                // download first.
                if (direction != SyncDirection.Upload)
                {
                    this.RunSession(this.remoteProvider, this.localProvider, SyncDirection.Download, SyncState.Downloading);
                }

                // A cancel during the download session also skips the upload session.
                if (direction != SyncDirection.Download && !this.cancelled)
                {
                    this.RunSession(this.localProvider, this.remoteProvider, SyncDirection.Upload, SyncState.Uploading);
                }
            }
            catch (Exception e)
            {
                if (ExceptionUtil.IsFatal(e))
                {
                    throw;
                }

                // A cancellation exception after Cancel was called is the expected way out, so it
                // is swallowed and the stored reason is returned. Any other failure records
                // UnhandledException, unless an earlier Cancel already set a reason, and is then
                // rethrown.
                if (!this.cancelled || !ExceptionUtil.IsCancelled(e))
                {
                    this.Cancel(SyncTerminationReason.UnhandledException);
                    throw;
                }
            }
            finally
            {
                // Runs on every exit, including rethrows: listeners see Cancelled if any Cancel
                // happened during this run, otherwise Idle.
                this.OnStateChanged(this.cancelled ? SyncState.Cancelled : SyncState.Idle);
            }

            return this.terminationReason;
        }

        public void Cancel(SyncTerminationReason reason, Action progressAction = null)
        {
            lock (this.guard)
            {
                // Only the first call acts; later calls change neither the reason nor raise the
                // events again.
                if (this.cancelled)
                {
                    return;
                }

                this.cancelled = true;
                this.terminationReason = reason;
            }

            // Logging, events and provider cancels run outside the lock, so slow handlers or
            // provider cancels do not hold up other threads waiting on guard.
            Log.InfoFormat("Cancelling sync: {0}", reason);
            this.OnStateChanged(SyncState.Cancelling);
            this.Raise(this.Terminated, new SyncTerminatedEventArgs(reason));

            foreach (var provider in new[] { this.localProvider, this.remoteProvider })
            {
                // Only providers that report IsInitialized are asked to cancel, and progressAction
                // is passed to each of them.
                if (provider.IsInitialized)
                {
                    provider.Cancel(progressAction);
                }
            }
        }

        private void Raise<T>(EventHandler<T> handler, T args) where T : EventArgs
        {
            // Handlers run synchronously on the raising thread with the engine as sender; with no
            // subscribers, nothing happens.
            if (handler != null)
            {
                handler(this, args);
            }
        }

        private void OnStateChanged(SyncState state)
        {
            this.Raise(this.StateChanged, new StateChangedEventArgs(state));
        }

        private void RunSession(SyncProvider source, SyncProvider target, SyncDirection direction, SyncState state)
        {
            this.Raise(this.SessionStarting, new SessionStartingEventArgs(direction));
            this.OnStateChanged(state);
            try
            {
                // Both summaries, and the knowledge built from them, are taken once before the
                // batch loop and passed unchanged to every GetChangeBatch call of the session.
                SyncSummary sourceSummary = source.GetSyncParameters().Summary;
                SyncSummary targetSummary = target.GetSyncParameters().Summary;

                // What the target knows, in the source's replica keys
                SyncSummary knowledge = targetSummary.TranslateTo(sourceSummary);

                ChangeBatchOrdered batch;
                // At least one batch is always fetched. The loop ends after the batch marked
                // IsLastBatch, or as soon as cancelled is set, even mid-session.
                do
                {
                    IFileLoader loader;
                    // loader is the source's own IFileLoader for this batch's items and speaks the
                    // source's replica keys.
                    batch = source.GetChangeBatch(knowledge, this.batchSize, this.events, out loader);
                    // The using block disposes the source's loader once the target has applied the
                    // batch; the wrapper's own Dispose does nothing.
                    using (loader)
                    {
                        // Building the wrapper translates batch in place into the target's keys,
                        // so it must happen before ApplyChangeBatch sees the batch.
                        var loaderInTargetKeys = new TranslatingLoader(loader, batch, targetSummary);
                        target.ApplyChangeBatch(batch, this.policy, loaderInTargetKeys, this.events, this);
                    }
                }
                while (!batch.IsLastBatch && !this.cancelled);
            }
            finally
            {
                // Raised on every exit from the try, including exceptions and cancellation.
                this.Raise(this.SessionEnding, new SessionEndingEventArgs());
            }
        }

        /// <summary>
        /// Forwards what the providers report to the engine's events.
        /// </summary>
        private class EngineEvents : SyncEvents
        {
            /// <summary>
            /// Each callback reads the engine's event at the moment it fires, so handlers added
            /// after construction still receive provider reports.
            /// </summary>
            private readonly SyncEngine engine;

            public EngineEvents(SyncEngine engine)
            {
                this.engine = engine;
            }

            public override void OnItemsDetected(ItemsDetectedEventArgs args)
            {
                this.engine.Raise(this.engine.ItemsDetected, args);
            }

            public override void OnItemApplying(ItemApplyingEventArgs args)
            {
                this.engine.Raise(this.engine.ItemApplying, args);
            }

            public override void OnItemConflicting(ItemConflictingEventArgs args)
            {
                this.engine.Raise(this.engine.ItemConflicting, args);
            }

            public override void OnItemSkipped(ItemSkippedEventArgs args)
            {
                this.engine.Raise(this.engine.ItemSkipped, args);
            }

            public override void OnItemTransferring(ItemTransferringEventArgs args)
            {
                this.engine.Raise(this.engine.ItemTransferring, args);
            }

            public override void OnItemApplied(ItemAppliedEventArgs args)
            {
                this.engine.Raise(this.engine.ItemApplied, args);
            }
        }

        /// <summary>
        /// Translates the batch into the target's replica keys, and lets the target load its items through the
        /// source's loader: requests go back in the source's keys, items come out in the target's.
        /// </summary>
        private class TranslatingLoader : IFileLoader
        {
            private readonly IFileLoader inner;
            private readonly SyncSummary sourceSummary;
            private readonly SyncSummary targetSummary;
            /// <summary>
            /// Holds each change's version exactly as the source wrote it, keyed by item id; if an
            /// id repeats, its last version wins.
            /// </summary>
            private readonly Dictionary<ItemId, VersionElement> sourceVersions = new Dictionary<ItemId, VersionElement>();

            public TranslatingLoader(IFileLoader inner, ChangeBatchOrdered batch, SyncSummary target)
            {
                this.inner = inner;
                // The source summary and the source versions must both be captured before
                // TranslateTo rewrites the batch, because afterwards the batch holds only target
                // keys.
                this.sourceSummary = batch.BatchSummary;
                foreach (var change in batch.Changes)
                {
                    this.sourceVersions[change.Id] = change.ChangeVersion;
                }

                batch.TranslateTo(target);
                // After translation, BatchSummary is the batch's summary in the target's replica
                // keys.
                this.targetSummary = batch.BatchSummary;
            }

            public ItemChange GetItem(ItemVersion metadata, FairTokenBucket throttle = null, bool requireChecksum = true)
            {
                // A round trip: the target's request is turned back into source keys, the source
                // loads the item, and the result is rewritten into target keys.
                return this.ToTarget(this.inner.GetItem(this.ToSource(metadata), throttle, requireChecksum));
            }

            public IAsyncResult BeginGetItem(ItemVersion metadata, AsyncCallback callback, object state, FairTokenBucket throttle = null, bool requireChecksum = true)
            {
                // Only the request is translated here. EndGetItem translates the result, so each
                // Begin must be completed through this wrapper's EndGetItem.
                return this.inner.BeginGetItem(this.ToSource(metadata), callback, state, throttle, requireChecksum);
            }

            public ItemChange EndGetItem(IAsyncResult result)
            {
                return this.ToTarget(this.inner.EndGetItem(result));
            }

            public void GetItemContents(ItemChange item, string destinationPath, out Stream stream, FairTokenBucket throttle = null)
            {
                // Contents calls pass the item and the stream through with no translation.
                this.inner.GetItemContents(item, destinationPath, out stream, throttle);
            }

            public IAsyncResult BeginGetItemContents(ItemChange item, string destinationPath, AsyncCallback callback, object state, FairTokenBucket throttle = null)
            {
                return this.inner.BeginGetItemContents(item, destinationPath, callback, state, throttle);
            }

            public void EndGetItemContents(IAsyncResult result, out Stream stream)
            {
                this.inner.EndGetItemContents(result, out stream);
            }

            public void MarkFileAsChanged(ItemChange file)
            {
                // Gives the source a copy carrying the version the source originally reported for
                // this id. The file must be one of this batch's changes, or the dictionary lookup
                // throws KeyNotFoundException.
                this.inner.MarkFileAsChanged(new ItemChange(file) { ChangeVersion = this.sourceVersions[file.Id] });
            }

            public void Cancel()
            {
                this.inner.Cancel();
            }

            /// <summary>
            /// Deliberately empty: the inner loader is disposed by the session's using block, not
            /// by this wrapper.
            /// </summary>
            public void Dispose()
            {
            }

            private ItemVersion ToSource(ItemVersion metadata)
            {
                VersionElement version;
                // An id from the batch gets its exact original version back. Any other id has its
                // version translated from target keys to source keys through the two batch
                // summaries.
                if (!this.sourceVersions.TryGetValue(metadata.Id, out version))
                {
                    version = this.targetSummary.TranslateTo(metadata.ChangeVersion, this.sourceSummary);
                }

                // ItemSummary is carried over as it is; only the version is rewritten.
                return new ItemVersion(metadata.Id, version) { ItemSummary = metadata.ItemSummary };
            }

            private ItemChange ToTarget(ItemChange change)
            {
                // Both ChangeVersion and CreationVersion are mapped from source keys to target
                // keys on a new ItemChange built from the loaded one.
                return new ItemChange(change)
                {
                    ChangeVersion = this.sourceSummary.TranslateTo(change.ChangeVersion, this.targetSummary),
                    CreationVersion = this.sourceSummary.TranslateTo(change.CreationVersion, this.targetSummary)
                };
            }
        }
    }
}
