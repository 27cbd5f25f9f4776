/*
 * Reconfirms stored fragments with cloud control one shard at a time. It runs either as a
 * background worker whose sessions resume a saved scan, or as a full scan on demand. Each shard's
 * fragment ids go out in batches of the confirmer's size limit. Each reply deletes the fragment,
 * counts it as tentatively stored, or counts it as stored and renames a legacy-named file. A
 * ShardCursor file records the last finished shard for resumable runs, and the store's minimum
 * shard means no scan is in progress.
 */
using System;
using System.Collections.Generic;
using log4net;
using Velvarel.Control.Client.Model;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.FS;

namespace Velvarel.Storage.Node.Contribution
{
    /// <summary>
    /// Walks the stored fragments shard by shard and reconfirms them with cloud control, deleting those it
    /// no longer wants; a scan starts at most once per refresh period and resumes where it stopped.
    /// </summary>
    public sealed class FragmentRefresher : IBackgroundWorker, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FragmentRefresher));

        /// <summary>
        /// Name of the cursor file, which lives in the store's global directory.
        /// </summary>
        private const string ShardCursorFile = "refresh.shard.cursor";

        public class Statistics
        {
            public Statistics(ConfirmResponseStatistics confirmStats = null)
            {
                ConfirmResponses = confirmStats ?? new ConfirmResponseStatistics();
            }

            public DateTime ScanStartTime { get; set; }

            public TimeSpan? CompletedScanDuration { get; set; }

            public string CurrentShard { get; set; }

            public ConfirmResponseStatistics ConfirmResponses { get; private set; }

            public long FragmentsToRename { get; set; }

            public long FragmentRenameSuccesses { get; set; }

            public long FragmentRenameFailures { get; set; }

            public long ObsoleteFilesFound { get; set; }

            public Statistics Clone()
            {
                // MemberwiseClone copies the scalar values, and ConfirmResponses is cloned as well
                // so the copy does not share its counters with the live object.
                var clone = (Statistics)MemberwiseClone();
                clone.ConfirmResponses = ConfirmResponses.Clone();
                return clone;
            }
        }

        private readonly FragmentFileStore fileStore;
        private readonly IFragmentConfirmer confirmer;
        private readonly TimeSpan refreshPeriod;
        private readonly TimeSpan shardDelay;
        /// <summary>
        /// Counters add up across scans; only ScanStartTime, CompletedScanDuration and CurrentShard
        /// are reset for each run, so the final log line reports totals to date.
        /// </summary>
        private readonly Statistics stats = new Statistics();
        private readonly ShardCursor cursor;
        /// <summary>
        /// Kept in memory only, so after a restart the first session that finds the cursor at the
        /// minimum shard scans at once.
        /// </summary>
        private DateTime? lastScanStart;
        private bool disposed;

        public FragmentRefresher(FragmentFileStore fileStore, IFragmentConfirmer confirmer, TimeSpan refreshPeriod, TimeSpan shardDelay)
        {
            this.fileStore = fileStore;
            this.confirmer = confirmer;
            this.refreshPeriod = refreshPeriod;
            this.shardDelay = shardDelay;
            cursor = new ShardCursor(Path.Combine(fileStore.GlobalDirectoryName, ShardCursorFile), fileStore.MinimumShard);
        }

        public Statistics CurrentStatistics { get { return stats.Clone(); } }

        public IEnumerator<IAsyncResult> BeginExecute(Async outer)
        {
            return RefreshFragmentsAsync(outer, true);
        }

        /// <summary>
        /// Reconfirms every stored fragment now, from the first shard to the last.
        /// </summary>
        public void RefreshAllFragments()
        {
            // Runs with resume false: it starts at the first shard, ignores the refresh period and
            // never writes the cursor, so a resumable scan's position is left as it is.
            Async.Execute(x => RefreshFragmentsAsync(x, false));
        }

        public void Dispose()
        {
            // The flag stops a running scan at its next shard and keeps it from writing the cursor
            // afterwards.
            disposed = true;
            cursor.Dispose();
        }

        private IEnumerator<IAsyncResult> RefreshFragmentsAsync(Async outer, bool resume)
        {
            // A resumed session skips only when no scan is in progress and the last one started
            // less than a refresh period ago. For example, with a 24-hour period and a scan
            // started 10 hours ago, it returns at once.
            if (resume && cursor.Current == fileStore.MinimumShard && lastScanStart.HasValue && DateTime.UtcNow - lastScanStart.Value < refreshPeriod)
            {
                yield break;
            }

            // the cursor holds the last shard done; the minimum shard means a new scan
            string shard = resume && cursor.Current != fileStore.MinimumShard
                ? fileStore.FindNextShard(cursor.Current)
                : fileStore.FindFirstShard();

            // The start is recorded for a new scan or an on-demand one, not for a resumed one, so
            // the period counts from when the whole resumable scan began.
            if (!resume || cursor.Current == fileStore.MinimumShard)
            {
                lastScanStart = DateTime.UtcNow;
            }

            stats.ScanStartTime = DateTime.UtcNow;
            stats.CompletedScanDuration = null;
            Log.InfoFormat("refreshing stored fragments from shard {0}...", shard);

            while (shard != null)
            {
                if (disposed)
                {
                    yield break;
                }

                stats.CurrentShard = shard;
                var fragments = ListFragments(shard);
                // Batches are capped at the confirmer's limit, and each is awaited and handled
                // before the next is sent, so one reconfirm request is out at a time.
                foreach (var chunk in fragments.Split((int)confirmer.BatchSizeLimit))
                {
                    var batch = new List<FragmentId>(chunk);
                    yield return Async<Dictionary<FragmentId, FragmentConfirmResult>>
                        .BeginExecute(x => confirmer.ReconfirmFragmentsAsync(x, batch), outer, null);
                    HandleResults(Async<Dictionary<FragmentId, FragmentConfirmResult>>.EndExecute(outer.DequeueAsyncResult()));
                }

                if (resume && !disposed)
                {
                    // The cursor advances only after every batch of the shard has been handled, so
                    // a restart in mid-shard redoes that shard instead of skipping it.
                    cursor.Current = shard;
                }

                // The pause applies only after a shard that held fragments, so runs of empty
                // shards pass without delay.
                if (fragments.Count > 0 && shardDelay > TimeSpan.Zero)
                {
                    yield return AsyncSleep.BeginSleep((int)shardDelay.TotalMilliseconds, outer.Callback, null);
                    AsyncSleep.EndSleep(outer.DequeueAsyncResult());
                }

                shard = fileStore.FindNextShard(shard);
            }

            if (resume && !disposed)
            {
                // Resetting to the minimum shard marks the scan complete, which lets the next
                // session apply the refresh period check.
                cursor.Current = fileStore.MinimumShard;
            }

            stats.CurrentShard = null;
            // For a resumed scan, this duration counts only from this session's start.
            stats.CompletedScanDuration = DateTime.UtcNow - stats.ScanStartTime;
            Log.InfoFormat("refresh of stored fragments done, stored: {0}; deleted: {1}.", stats.ConfirmResponses.StoreCount, stats.ConfirmResponses.DeleteCount);
        }

        /// <summary>
        /// Collects the parseable fragment ids in the shard; any other file name is only counted as
        /// obsolete and is left in place.
        /// </summary>
        private List<FragmentId> ListFragments(string shard)
        {
            var fragments = new List<FragmentId>();
            foreach (var path in fileStore.ListShardContents(shard))
            {
                FragmentId fragmentId;
                if (FragmentId.TryParse(Path.GetFileName(path), out fragmentId))
                {
                    fragments.Add(fragmentId);
                }
                else
                {
                    stats.ObsoleteFilesFound++;
                }
            }

            return fragments;
        }

        private void HandleResults(Dictionary<FragmentId, FragmentConfirmResult> results)
        {
            foreach (var result in results)
            {
                // Instructions other than these three are ignored.
                switch (result.Value.Instruction)
                {
                    case FragmentConfirmResult.ConfirmInstruction.Delete:
                        // The delete count rises only when the store reports that the file was
                        // removed.
                        if (fileStore.DeleteFromStorage(result.Key))
                        {
                            stats.ConfirmResponses.DeleteCount++;
                        }

                        break;

                    case FragmentConfirmResult.ConfirmInstruction.TentativeStore:
                        stats.ConfirmResponses.TentativeStoreCount++;
                        break;

                    case FragmentConfirmResult.ConfirmInstruction.Store:
                        stats.ConfirmResponses.StoreCount++;
                        RenameLegacyFragment(result.Key, result.Value.NewBlockIds);
                        break;
                }
            }
        }

        // a fragment stored under its legacy block name takes the name of the block id cloud control now gives it
        private void RenameLegacyFragment(FragmentId fragmentId, List<ulong> newBlockIds)
        {
            // Nothing is done when the fragment already has its primary name or when cloud control
            // sent no new block id; only the first new id is used.
            if (fragmentId.IsPrimaryNameSet || newBlockIds == null || newBlockIds.Count == 0)
            {
                return;
            }

            stats.FragmentsToRename++;
            var renamed = new FragmentId { BlockId = newBlockIds[0], FragmentNumber = fragmentId.FragmentNumber, Hash = fragmentId.Hash };
            var oldName = fragmentId.SecondaryFragmentName;
            var newName = renamed.PrimaryFragmentName;
            // Old and new paths each take the shard derived from their own name, so the file can
            // move between shards; a failed move is counted, and the fragment keeps its legacy
            // name.
            if (FileSystemUtil.SafeMoveFile(Path.Combine(fileStore.GetShardPath(oldName), oldName), Path.Combine(fileStore.GetShardPath(newName), newName), false))
            {
                stats.FragmentRenameSuccesses++;
            }
            else
            {
                stats.FragmentRenameFailures++;
            }
        }
    }
}
