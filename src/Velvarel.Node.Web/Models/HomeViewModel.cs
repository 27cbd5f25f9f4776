/*
 * Builds the home page figures from a node: one row per sync folder mapping, merged with that
 * folder's sync metrics where they exist, plus total syncing size, service uptime and contributed
 * storage. Missing sync or contribution metrics produce zeros instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velvarel.Node.Api;

namespace Velvarel.Node.Web.Models
{
    public class HomeViewModel : MasterViewModel
    {
        #region Constructors

        /// <summary>
        /// SyncFolders starts empty because LoadFromNode only appends to it, so a second
        /// LoadFromNode call adds a second set of rows.
        /// </summary>
        public HomeViewModel()
        {
            SyncFolders = new List<SyncFolderModel>();
        }

        #endregion



        #region Properties

        /// <summary>
        /// Total amount of storage contributed to the Velvarel network
        /// </summary>
        public long TotalAmountOfStorageContributed { get; internal set; }

        /// <summary>
        /// Addup of amount of data being syncd
        /// </summary>
        public long TotalAmountOfSyncingData { get; internal set; }

        /// <summary>
        /// Uptime of the service formatted into a nice string for all the kids.
        /// </summary>
        public string ServiceUptime { get; internal set; }

        /// <summary>
        /// List of sync folder views
        /// </summary>
        public List<SyncFolderModel> SyncFolders { get; private set; }

        #endregion

        #region Public Methods

        public void LoadFromNode(Node.Api.Node node, int completedStep, bool isOobe)
        {
            base.LoadFromNode(node, "homepage", completedStep, isOobe);

            IsOobe = isOobe;

            var syncMetrics = node.SyncService.GetSyncMetrics();

            // With no sync metrics the join below runs against an empty list, so every mapping
            // still yields a row, with zero counts.
            var folderMetricsAll = (syncMetrics == null) ? new List<SyncFolderMetrics>() : syncMetrics.FolderMetrics;

            var cloudFolders = node.SyncService.FolderMappings;

            // GroupJoin followed by SelectMany over DefaultIfEmpty is a left outer join on remote
            // folder name. A mapping without metrics gets one row with m null and all counts zero,
            // while a mapping matched by two metrics entries gets two rows. LastTimeReported is
            // the span since the metrics were reported, for example 150 seconds for a report 150
            // seconds ago, and a zero span when m is null.
            var syncFolders = cloudFolders.GroupJoin(folderMetricsAll,
                                                     cf => cf.RemoteFolderName,
                                                     m => m.RemoteFolderName,
                                                     (cf, joined) => new { cf, joined }).SelectMany(e => e.joined.DefaultIfEmpty(),
                                                                                  (e, m) =>
                                                                                  new SyncFolderModel
                                                                                  {
                                                                                      CloudFolder = e.cf.RemoteFolderName,
                                                                                      LocalFolder = e.cf.LocalPath,
                                                                                      FileInProgress = string.Empty,
                                                                                      LastTimeReported =
                                                                                          FormatTimespan(DateTime.UtcNow - (m == null ? DateTime.UtcNow : m.LastReported)),
                                                                                      PendingFiles = m == null ? 0 : m.FilesInProgress.Count,
                                                                                      SyncedFiles = m == null ? 0 : m.CurrentFileSyncBatchCompleted,
                                                                                      TotalFiles = m == null ? 0 : m.CurrentFileSyncBatchSize,
                                                                                      SizeOfSyncdData = m == null ? 0 : m.SizeOfCommittedFiles,
                                                                                  });
            SyncFolders.AddRange(syncFolders);
            TotalAmountOfSyncingData = syncMetrics == null ? 0 : syncMetrics.TotalSizeOfSyncingFiles;
            // With no metrics the span is UtcNow minus UtcNow, which is zero.
            ServiceUptime = FormatTimespan(DateTime.UtcNow - (syncMetrics == null ? DateTime.UtcNow : syncMetrics.ServiceStartTime));

            var metrics = node.ContributionService.GetContributionMetrics();
            // Contribution metrics are fetched separately, so this total is set even when sync
            // metrics are absent.
            TotalAmountOfStorageContributed = metrics == null ? 0 : metrics.AmountOfStorageCurrentlyContributed;
        }

        #endregion
    }
}
