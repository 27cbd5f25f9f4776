/*
 * Turns one folder's SyncEngine events into counters and a per-file progress table, and sends
 * snapshots of them to the cloud control service. The constructor subscribes to the engine's
 * events; Dispose unsubscribes and then forces a final report. State events set the current
 * status, and item events count detected, applying, applied, skipped and conflicted items under
 * whichever direction is current. Files, but not folders or tombstones, are tracked in
 * filesInProgress. Item handlers report asynchronously, at most once per interval, and
 * FillFolderSyncMetrics copies the same state into a service-wide snapshot. The item handlers, the
 * reporter and FillFolderSyncMetrics take guard around the shared metrics and table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using log4net;
using Velvarel.Control.Client;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Log;
using Velvarel.Core.Rest;
using Velvarel.Core.Synchronization;
using Velvarel.Node.Api;

namespace Velvarel.Node.Sync
{
    internal class SyncSessionMetricsCollector : IDisposable
    {
        private readonly SyncSessionMetrics metrics;
        private readonly CloudControlClient client;
        private readonly VelvarelClient velvarelClient;
        private readonly SyncEngine engine;
        /// <summary>
        /// Lookups build a new FileInProgress holding only ItemId and Direction and expect it to
        /// find the stored entry, so matching depends on FileInProgress's equality.
        /// </summary>
        private readonly Dictionary<FileInProgress, FileInProgress> filesInProgress;
        private readonly string nodeName;
        private readonly object guard = new object();
        /// <summary>
        /// Set once from the 60-second default; it is the minimum gap between non-forced reports.
        /// </summary>
        private readonly TimeSpan reportingWaitInterval;
        private readonly TimeSpan defaultReportingIntervalInSeconds = TimeSpan.FromSeconds(60);
        private static ILog log = LogManager.GetLogger(typeof(SyncSessionMetricsCollector));

        public SyncSessionMetricsCollector(OverlayId nodeId, string nodeName, UInt64 folderId, SyncEngine engine, 
            VelvarelClient velvarelClient, CloudControlClient client)
        {
            metrics = new SyncSessionMetrics
            {
                FolderId = folderId,
                NodeId = nodeId,
                SyncStatus = SyncStatus.Ready
            };
            this.nodeName = nodeName;
            filesInProgress = new Dictionary<FileInProgress, FileInProgress>();

            // The handlers run on the engine's threads. The engine field is kept only so Dispose
            // can detach them.
            engine.StateChanged += OnSyncEngineStateChanged;
            engine.Terminated += OnSyncEngineTerminated;
            engine.SessionStarting += OnSyncEngineSessionStarting;
            engine.SessionEnding += OnSyncEngineSessionEnding;
            engine.ItemsDetected += OnItemsDetected;
            engine.ItemApplying += OnSyncEngineItemApplying;
            engine.ItemConflicting += OnSyncEngineItemConflicting;
            engine.ItemSkipped += OnSyncEngineItemSkipped;
            engine.ItemTransferring += OnSyncEngineItemTransferring;
            engine.ItemApplied += OnSyncEngineItemApplied;

            this.reportingWaitInterval = this.defaultReportingIntervalInSeconds;
            // Setting the last report 5 seconds into the future delays the first regular report to
            // about 65 seconds after construction, since canReport adds the 60-second interval to
            // this time.
            metrics.LastReportedTime = DateTime.UtcNow.AddSeconds(5);

            this.engine = engine;
            this.client = client;
            this.velvarelClient = velvarelClient;
        }

        public SyncSessionMetrics CurrentMetrics
        {
            get { return metrics; }
        }

        /// <summary>
        /// Static and settable, so one logger is shared by every instance and can be replaced.
        /// </summary>
        internal static ILog Log
        {
            get { return log; }
            set { log = value; }
        }

        public void Dispose()
        {
            if (engine != null)
            {
                // Detaching every handler stops the engine from calling into a disposed collector
                // and from holding a reference to it.
                engine.StateChanged -= OnSyncEngineStateChanged;
                engine.Terminated -= OnSyncEngineTerminated;
                engine.SessionStarting -= OnSyncEngineSessionStarting;
                engine.SessionEnding -= OnSyncEngineSessionEnding;
                engine.ItemsDetected -= OnItemsDetected;
                engine.ItemApplying -= OnSyncEngineItemApplying;
                engine.ItemConflicting -= OnSyncEngineItemConflicting;
                engine.ItemSkipped -= OnSyncEngineItemSkipped;
                engine.ItemTransferring -= OnSyncEngineItemTransferring;
                engine.ItemApplied -= OnSyncEngineItemApplied;
            }

            if (client != null)
            {
                // The forced final report ignores the interval. It is asynchronous, so it may
                // finish after Dispose returns.
                ReportSyncMetricsIfNeeded(true);
            }
        }

        public void FillFolderSyncMetrics(SyncServiceMetrics serviceMetrics)
        {
            lock (guard)
            {
                // Finds this folder by its id printed in invariant culture. If the service
                // snapshot has no such entry, nothing is filled.
                SyncFolderMetrics folderMetrics = serviceMetrics.FolderMetrics.FirstOrDefault(f => f.FolderId == 
                        this.metrics.FolderId.ToString(CultureInfo.InvariantCulture));

                if (folderMetrics != null)
                {
                    folderMetrics.SyncStatus = metrics.SyncStatus;
                    // Batch figures follow the status. For example, Ready with 3 upload and 5
                    // download items detected, and 2 and 4 applied, reports a size of 8 with 6
                    // completed.
                    if (metrics.SyncStatus == SyncStatus.Downloading)
                    {
                        folderMetrics.CurrentFileSyncBatchSize = metrics.DownloadItemsDetected;
                        folderMetrics.CurrentFileSyncBatchCompleted = metrics.DownloadItemsApplied;
                    }
                    else if (metrics.SyncStatus == SyncStatus.Uploading)
                    {
                        folderMetrics.CurrentFileSyncBatchSize = metrics.UploadItemsDetected;
                        folderMetrics.CurrentFileSyncBatchCompleted = metrics.UploadItemsApplied;
                    }
                    else if (metrics.SyncStatus == SyncStatus.Ready)
                    {
                        folderMetrics.CurrentFileSyncBatchSize = metrics.UploadItemsDetected + metrics.DownloadItemsDetected;
                        folderMetrics.CurrentFileSyncBatchCompleted = metrics.UploadItemsApplied + metrics.DownloadItemsApplied;
                    }
                    else
                    {
                        // Cancelled and any other status report an empty batch.
                        folderMetrics.CurrentFileSyncBatchSize = 0;
                        folderMetrics.CurrentFileSyncBatchCompleted = 0;
                    }
                    // Copied into a new list so later table changes do not alter the snapshot.
                    folderMetrics.FilesInProgress = new List<FileInProgress>(filesInProgress.Values);
                    folderMetrics.LastReported = metrics.LastReportedTime;
                }
            }
        }

        private void OnItemsDetected(object sender, ItemsDetectedEventArgs e)
        {
            lock (guard)
            {
                // Detections are counted only while uploading or downloading; in any other status
                // they are dropped.
                if (metrics.SyncStatus == SyncStatus.Uploading)
                {
                    metrics.UploadItemsDetected += e.ItemsDetected;
                }
                else if (metrics.SyncStatus == SyncStatus.Downloading)
                {
                    metrics.DownloadItemsDetected += e.ItemsDetected;
                }
            }

            ReportSyncMetricsIfNeeded();
        }

        private void OnSyncEngineItemApplying(object sender, ItemApplyingEventArgs e)
        {
            lock (guard)
            {
                // Only files enter the table; folders and tombstones affect only the counters.
                // Direction is ToCloud only while Uploading, so any other status, Ready included,
                // yields FromCloud. Status starts as Uploading in both directions.
                if (!e.Change.IsSubFolder && !e.Change.IsTombstone)
                {
                    var file = new FileInProgress
                    {
                        ItemId = e.Change.Id,
                        NodeName = nodeName,
                        RelativePath = e.Change.RelativePath,
                        Status = FileInProgressStatus.Uploading,
                        Direction = metrics.SyncStatus == SyncStatus.Uploading ? 
                            FileTransferDirection.ToCloud : FileTransferDirection.FromCloud,
                        Size = e.Change.Size,
                        PercentComplete = 0
                    };

                    // Indexer assignment replaces an equal existing entry instead of throwing on a
                    // duplicate.
                    filesInProgress[file] = file;
                }

                if (metrics.SyncStatus == SyncStatus.Uploading)
                {
                    // This in-flight count rises here and falls in the skipped, conflicting and
                    // applied handlers, each of which moves one item to its own outcome counter.
                    metrics.UploadItemsApplying++;
                }
                else if (metrics.SyncStatus == SyncStatus.Downloading)
                {
                    metrics.DownloadItemsApplying++;                    
                }

            }

            ReportSyncMetricsIfNeeded();
        }

        private void OnSyncEngineItemTransferring(object sender, ItemTransferringEventArgs e)
        {
            lock (guard)
            {
                // Direction comes from the collector's current status, not from the item.
                var direction = metrics.SyncStatus == SyncStatus.Uploading ? FileTransferDirection.ToCloud : FileTransferDirection.FromCloud;

                if (direction == FileTransferDirection.ToCloud && e.CompletePercent == 0)
                {
                    return; // There is a 0% event at the beginning of each upload which is redundant
                }

                FileInProgress file = new FileInProgress()
                {
                    ItemId = e.Change.Id,
                    Direction = direction
                };

                // Only entries created by ItemApplying are updated; progress for items the table
                // does not hold is ignored.
                if (filesInProgress.ContainsKey(file))
                {
                    filesInProgress[file].PercentComplete = e.CompletePercent;
                }
            }

            ReportSyncMetricsIfNeeded();

            // Logged outside the lock; every progress event, 0% downloads included, writes one
            // line.
            Log.InfoFormat("{0} '{1}{2}' {3} [{4} {5}] {6}% completed", 
                metrics.SyncStatus == SyncStatus.Uploading ? "Uploading" : "Downloading",
                e.Change.RelativePath, 
                e.Change.IsSubFolder ? "/" : String.Empty,
                e.Change.IsTombstone ? "T" : String.Empty, 
                e.Change.Id, e.Change.ChangeVersion, e.CompletePercent);
        }

        private void OnSyncEngineItemSkipped(object sender, ItemSkippedEventArgs e)
        {
            lock (guard)
            {
                if (!e.Change.IsSubFolder && !e.Change.IsTombstone)
                {
                    FileInProgress file = new FileInProgress()
                    {
                        ItemId = e.Change.Id,
                        Direction = metrics.SyncStatus == SyncStatus.Uploading ? 
                            FileTransferDirection.ToCloud : FileTransferDirection.FromCloud
                    };

                    if (filesInProgress.ContainsKey(file))
                    {
                        // The entry is marked Failed but left in the table. Only
                        // OnSyncEngineItemApplied removes entries.
                        filesInProgress[file].Status = FileInProgressStatus.Failed;
                    }
                }

                if (metrics.SyncStatus == SyncStatus.Uploading)
                {
                    metrics.UploadItemsApplying--;
                    metrics.UploadItemsSkipped++;
                }
                else if (metrics.SyncStatus == SyncStatus.Downloading)
                {
                    metrics.DownloadItemsApplying--;
                    metrics.DownloadItemsSkipped++;
                }
            }

            ReportSyncMetricsIfNeeded();

            // Picks how much exception text to log. Debug logging, or an exception outside the
            // listed kinds, gets the full exception on a new line. Cancellations,
            // ItemRetrieveFailedException and ApplicationException get only
            // ExceptionUtil.GetFullExceptionMessage's text, and no exception gets nothing.
            string exceptionMessage;
            if (e.Exception == null)
            {
                exceptionMessage = null;
            }
            else if (Log.IsDebugEnabled)
            {
                exceptionMessage = Environment.NewLine + e.Exception;
            }
            else if (ExceptionUtil.IsCancelled(e.Exception)
                || e.Exception is ItemRetrieveFailedException
                || e.Exception is ApplicationException)
            {
                exceptionMessage = ExceptionUtil.GetFullExceptionMessage(e.Exception);
            }
            else
            {
                exceptionMessage = Environment.NewLine + e.Exception;
            }

            // The trailing ": message" part is added only when there is exception text.
            Log.InfoFormat("Skipping '{0}{1}' {2} [{3} {4}] {5}{6}",
                e.Change.RelativePath,
                e.Change.IsSubFolder ? "/" : String.Empty, 
                e.Change.IsTombstone ? "T" : String.Empty,
                e.Change.Id, e.Change.ChangeVersion,
                e.Reason,
                exceptionMessage != null ? string.Format(": {0}", exceptionMessage) : String.Empty);
        }

        private void OnSyncEngineItemConflicting(object sender, ItemConflictingEventArgs e)
        {
            lock (guard)
            {
                if (!e.Change.IsSubFolder && !e.Change.IsTombstone)
                {
                    FileInProgress file = new FileInProgress()
                    {
                        ItemId = e.Change.Id,
                        Direction = metrics.SyncStatus == SyncStatus.Uploading ? 
                            FileTransferDirection.ToCloud : FileTransferDirection.FromCloud
                    };

                    if (filesInProgress.ContainsKey(file))
                    {
                        // As with skips, a conflicting file stays in the table, marked Failed.
                        filesInProgress[file].Status = FileInProgressStatus.Failed;
                    }
                }

                if (metrics.SyncStatus == SyncStatus.Uploading)
                {
                    metrics.UploadItemsApplying--;
                    metrics.UploadItemsConflicted++;
                }
                else if (metrics.SyncStatus == SyncStatus.Downloading)
                {
                    metrics.DownloadItemsApplying--;
                    metrics.DownloadItemsConflicted++;
                }
            }

            ReportSyncMetricsIfNeeded();

            Log.InfoFormat("Conflict '{0}{1}' {2} [{3} {4}]",
                e.Change.RelativePath,
                e.Change.IsSubFolder ? "/" : String.Empty,
                e.Change.IsTombstone ? "T" : String.Empty,
                e.Change.Id, e.Change.ChangeVersion);
        }

        private void OnSyncEngineItemApplied(object sender, ItemAppliedEventArgs e)
        {
            lock (guard)
            {
                if (!e.Change.IsSubFolder && !e.Change.IsTombstone)
                {
                    FileInProgress file = new FileInProgress()
                    {
                        ItemId = e.Change.Id,
                        Direction = metrics.SyncStatus == SyncStatus.Uploading ? 
                            FileTransferDirection.ToCloud : FileTransferDirection.FromCloud
                    };

                    // Removal of an absent key does nothing, so applying a change that never
                    // entered the table is harmless.
                    filesInProgress.Remove(file);
                }

                if (metrics.SyncStatus == SyncStatus.Uploading)
                {
                    metrics.UploadItemsApplying--;
                    metrics.UploadItemsApplied++;
                }
                else if (metrics.SyncStatus == SyncStatus.Downloading)
                {
                    metrics.DownloadItemsApplying--;
                    metrics.DownloadItemsApplied++;
                }
            }

            ReportSyncMetricsIfNeeded();

            Log.InfoFormat("Applied '{0}{1}' {2} [{3} {4}]",
                e.Change.RelativePath,
                e.Change.IsSubFolder ? "/" : String.Empty,
                e.Change.IsTombstone ? "T" : String.Empty,
                e.Change.Id, e.Change.ChangeVersion);
        }

        /// <summary>
        /// Maps engine states to report status: Idle becomes Ready, and Cancelling and Cancelled
        /// both become Cancelled. Any other state leaves the status unchanged. Later item events
        /// use this status to choose a direction.
        /// </summary>
        private void OnSyncEngineStateChanged(object sender, StateChangedEventArgs e)
        {
            if (e.State == SyncState.Uploading)
            {
                metrics.SyncStatus = SyncStatus.Uploading;
                Log.InfoFormat("Uploading local changes to cloud.");
            }
            else if (e.State == SyncState.Downloading)
            {
                metrics.SyncStatus = SyncStatus.Downloading;
                Log.InfoFormat("Downloading cloud changes locally.");
            }
            else if (e.State == SyncState.Idle)
            {
                metrics.SyncStatus = SyncStatus.Ready;
                Log.InfoFormat("Sync engine is ready.");
            }
            else if (e.State == SyncState.Cancelling || e.State == SyncState.Cancelled)
            {
                metrics.SyncStatus = SyncStatus.Cancelled;
                Log.InfoFormat("Sync is cancelled.");
            }
        }

        private void OnSyncEngineTerminated(object sender, SyncTerminatedEventArgs e)
        {
            // Only stored on metrics; no report is triggered here.
            metrics.SyncTerminationReason = e.Reason;
        }

        private void OnSyncEngineSessionStarting(object sender, SessionStartingEventArgs e)
        {
            if (e.Direction == SyncDirection.Download)
            {
                Log.InfoFormat("Starting download session.");
            }
            else if (e.Direction == SyncDirection.Upload)
            {
                Log.InfoFormat("Starting upload session.");
            }
        }

        private void OnSyncEngineSessionEnding(object sender, SessionEndingEventArgs e)
        {
            Log.InfoFormat("Ending sync session.");
        }

        private void ReportSyncMetricsIfNeeded(bool ignoreWaitInterval = false)
        {
            lock (guard)
            {
                // For example, with the last report at 12:00:00 and a 60-second interval,
                // reporting is allowed from 12:01:00 on.
                bool canReport = DateTime.UtcNow >= metrics.LastReportedTime + reportingWaitInterval;

                if (ignoreWaitInterval || canReport)
                {
                    // At most 1000 files are sent, and FilesInProgressCount gives the count sent,
                    // not the table's full size.
                    List<FileInProgress> filesInProgressList = filesInProgress.Values.Take(1000).ToList();
                    // The snapshot also travels as the async state, so the callback can name the
                    // folder.
                    SyncSessionMetrics sessionMetrics = new SyncSessionMetrics(metrics)
                    {
                        FilesInProgress = filesInProgressList,
                        FilesInProgressCount = filesInProgressList.Count,
                        DownloadCurrentThroughput = velvarelClient.CurrentDownloadThroughput / 8,
                        UploadCurrentThroughput = velvarelClient.CurrentUploadThroughput / 8
                    };

                    try
                    {
                        // The request is started while holding guard; the callback runs later
                        // without the lock.
                        client.BeginReportSyncSessionMetrics(sessionMetrics.FolderId, sessionMetrics, ReportMetricsCallback, sessionMetrics);
                        // Updated only if starting the request did not throw, so after a failed
                        // start, the next event tries again at once.
                        metrics.LastReportedTime = DateTime.UtcNow;
                    }
                    catch (RestfulException e)
                    {
                        // The inner exception is appended only when the status is not Failure and
                        // an inner exception exists.
                        Log.ErrorFormat("Failed to report sync metrics (begin) for FolderId: {0}. WebException: {1}. InnerException: {2}",
                            sessionMetrics.FolderId, e.Message,
                            e.Status != RestfulStatus.Failure && e.InnerException != null ? e.InnerException.ToString() : string.Empty);
                    }
                    catch (Exception e)
                    {
                        if (ExceptionUtil.IsFatal(e))
                        {
                            throw;
                        }

                        ExceptionLogger.ErrorWithException(Log, e, "Failed to report sync metrics for FolderId: {0}", sessionMetrics.FolderId);
                    }
                }
            }
        }

        private void ReportMetricsCallback(IAsyncResult result)
        {
            SyncSessionMetrics sessionMetrics = (SyncSessionMetrics)result.AsyncState;

            try
            {
                // Ending the request surfaces its errors here. They are logged and not propagated,
                // unless fatal.
                client.EndReportSyncSessionMetrics(result);
                Log.DebugFormat("Reported sync metrics for folder: {0}", sessionMetrics.FolderId);
            }
            catch (RestfulException e)
            {
                Log.ErrorFormat("Failed to report sync metrics for FolderId: {0}. WebException: {1}. InnerException: {2}",
                    sessionMetrics.FolderId, e.Message,
                    e.Status != RestfulStatus.Failure && e.InnerException != null ? e.InnerException.ToString() : string.Empty);
            }
            catch (Exception e)
            {
                if (ExceptionUtil.IsFatal(e))
                {
                    throw;
                }

                ExceptionLogger.ErrorWithException(Log, e, "Failed to report sync metrics for FolderId: {0}", sessionMetrics.FolderId);
            }
        }
    }
}
