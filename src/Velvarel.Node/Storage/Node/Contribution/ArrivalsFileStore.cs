/*
 * Stores incoming fragments in an "arrivals" folder under each shard root, using two levels of
 * sharding from the base store. ReceiveNewFragment first writes a fragment to a uniquely named
 * file in the shard's temp folder. NewFragmentArrived then moves that file into its sharded place
 * and counts each successful move. If a "slavirra" folder was found at construction, lookups,
 * deletes and moves fall back to flat files directly in the arrivals or slavirra folder when the
 * sharded location has nothing. ListNewArrivals turns that fallback off once both flat locations
 * hold no files, and construction resets each temp folder and deletes leftovers on a thread-pool
 * thread.
 */
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.FS;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Threading;
using FS = Velvarel.Core.FS;

namespace Velvarel.Storage.Node.Contribution
{
    public class ArrivalsFileStore : ShardedFileStore
    {
        internal const string ArrivalsDirectoryName = "arrivals";
        private const string SlavirraDirectoryName = "slavirra";
        private const string TempDirectoryName = "temp";
        private const string OldTempDirectoryName = "temp.old";
        private const int ArrivalsShardingLevels = 2;
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ArrivalsFileStore));
        /// <summary>
        /// Cleared by ListNewArrivals once the flat legacy folders hold no files; while false,
        /// every override skips the legacy lookups.
        /// </summary>
        private bool slavirraExists = false;    //true if directory is present at service start
        /// <summary>
        /// Incremented atomically by NewFragmentArrived for each successful move and never reset in
        /// this class.
        /// </summary>
        private int arrivalCount;

        /// <summary>
        /// With doNotCreateDirectories true nothing on disk is touched: no folders are created, the
        /// slavirra check is skipped so the legacy fallback stays off, and no temp cleanup runs.
        /// </summary>
        public ArrivalsFileStore(RootShardInfo[] topLevelShards, bool doNotCreateDirectories = false)
            : base(topLevelShards, ArrivalsShardingLevels)
        {
            if (!doNotCreateDirectories)
            {
                foreach (RootShardInfo shard in DistinctShardRoots)
                {
                    // The check stops once any shard root has the folder; one root is enough to
                    // turn on the fallback for all shards.
                    if (!slavirraExists &&
                        FS.Directory.Exists(FS.Path.Combine(shard.Path, SlavirraDirectoryName)))
                    {
                        slavirraExists = true;
                    }

                    Log.DebugFormat("Creating the arrival folder", new object[0]);
                    FS.Directory.CreateDirectory(FS.Path.Combine(shard.Path, ArrivalsDirectoryName), (DirectorySecurity) null);

                    // Runs synchronously for each root, so every temp folder exists and is empty
                    // before the constructor returns.
                    CleanupTempFolder(shard.Path);
                }

                // Queued after the loop, so each temp folder has already been renamed to temp.old
                // where that worked; the slow recursive deletes then run off the constructing
                // thread.
                ThreadPool.QueueUserWorkItem(CleanupOldTempFolder);
            }
        }

        public int ArrivalCount
        {
            get { return arrivalCount; }
        }

        public override string GetRootFolder(int shardIndex)
        {
            return FS.Path.Combine(base.GetRootFolder(shardIndex), ArrivalsDirectoryName);
        }

        public override string GetRootFolder(string shard)
        {
            return FS.Path.Combine(base.GetRootFolder(shard), ArrivalsDirectoryName);
        }

        /// <summary>
        /// Uses the base root rather than the arrivals root, so temp sits beside the arrivals
        /// folder, not inside it.
        /// </summary>
        public string GetTempFolder(string shard)
        {
            return FS.Path.Combine(base.GetRootFolder(shard), TempDirectoryName);
        }

        /// <summary>
        /// Given a fragmentId, determines the new path in the Arrivals folder or, if slavirra is present, tries the arrivals
        /// folder if the path is not found in the new location.
        /// </summary>
        public override string GetFragmentPath(FragmentId fragmentId, out bool fragmentExists)
        {
            string storePath = base.GetFragmentPath(fragmentId, out fragmentExists);
            // The legacy search costs extra file-existence checks, so it only runs when the
            // fragment is missing from the sharded layout and a slavirra folder was seen.
            if (fragmentExists || !slavirraExists)
            {
                return storePath;
            }

            string legacyPath = GetLegacyArrivalsFragmentPath(fragmentId, out fragmentExists);
            if (!fragmentExists)
            {
                // When the fragment is in neither place, the sharded path is returned, so a caller
                // writing a new fragment lands in the new layout.
                return storePath;
            }

            return legacyPath;
        }

        /// <summary>
        /// Deletes the new/old file from storage.
        /// </summary>
        public override bool DeleteFromStorage(FragmentId fragmentId)
        {
            bool wasDeleted = base.DeleteFromStorage(fragmentId);
            if (wasDeleted || !slavirraExists)
            {
                return wasDeleted;
            }

            bool fragmentExists;
            string legacyPath = GetLegacyArrivalsFragmentPath(fragmentId, out fragmentExists);
            if (fragmentExists)
            {
                // Only reached when the sharded copy was not deleted, so the result reflects the
                // legacy delete alone.
                wasDeleted = FileSystemUtil.SafeDeleteFile(FS.Path.Combine(GetRootFolder(legacyPath), legacyPath));
            }

            return wasDeleted;
        }

        /// <summary>
        /// Move of a fragment found in new/old storage.
        /// </summary>
        public override bool MoveFragmentToStore(FragmentId fragmentId, ShardedFileStore targetStore)
        {
            bool wasMoved = base.MoveFragmentToStore(fragmentId, targetStore);
            if (wasMoved || !slavirraExists)
            {
                return wasMoved;
            }

            bool fragmentExists;
            string legacyPath = GetLegacyArrivalsFragmentPath(fragmentId, out fragmentExists);
            if (!fragmentExists)
            {
                return false;
            }

            // Move from old storage location to new.
            string fragment = FS.Path.GetFileName(legacyPath);
            // The target path is derived from the file name alone; e.g. a legacy file
            // .../slavirra/N goes to targetStore.GetShardPath(N)/N.
            string statePath = FS.Path.Combine(targetStore.GetShardPath(fragment), fragment);
            FileSystemUtil.SafeCreateDirectory(FS.Path.GetDirectoryName(statePath));
            // If the target already holds a copy, the legacy copy is deleted rather than moved
            // over it, and the result then reports the delete.
            return FS.File.Exists(statePath)
                ? FileSystemUtil.SafeDeleteFile(legacyPath)
                : FileSystemUtil.SafeMoveFile(legacyPath, statePath);
        }

        /// <summary>
        /// Creates a new uniquely named file in the temp folder to receive the fragment data.
        /// </summary>
        public System.IO.FileStream ReceiveNewFragment(FragmentId fragmentId, out string storePath)
        {
            string shard = fragmentId.Hash.ToString();
            // The hash string chooses the shard and prefixes the file name, while the GUID suffix
            // keeps repeated receptions of the same fragment from colliding, giving <hash>.<guid>
            // in that shard's temp folder.
            storePath = FS.Path.Combine(GetTempFolder(shard), string.Format("{0}.{1}", shard, Guid.NewGuid().ToString()));
            // The caller owns the returned stream and must dispose it; FileShare.Delete lets other
            // handles delete the file while it is open.
            return FS.File.Open(storePath, FS.FileMode.Create, FS.FileAccess.ReadWrite, FS.FileShare.Delete);
        }

        /// <summary>
        /// Moves the received file into the arrivals folder
        /// </summary>
        public bool NewFragmentArrived(FragmentId fragmentId, string receivedFileName)
        {
            bool unused;
            // The destination comes from GetFragmentPath, so if a copy exists only in a legacy
            // folder, the received file is moved to that legacy path rather than the sharded one.
            var storePath = GetFragmentPath(fragmentId, out unused);
            FileSystemUtil.SafeCreateDirectory(FS.Path.GetDirectoryName(storePath));

            bool isOk = FileSystemUtil.SafeMoveFile(receivedFileName, storePath);
            if (isOk)
            {
                // Interlocked keeps the count exact if arrivals are reported from several threads.
                Interlocked.Increment(ref arrivalCount);
            }

            return isOk;
        }

        /// <summary>
        /// Lists the IDs of all new arrivals.
        /// </summary>
        public List<FragmentId> ListNewArrivals()
        {
            var fragIds = new List<FragmentId>();

            // Walks every sharded leaf folder through the base store's
            // FindFirstShard/FindNextShard iteration until it returns null.
            string root = FindFirstShard();
            while (root != null)
            {
                ListFragments(GetShardPath(root), fragIds);
                root = FindNextShard(root);
            }

            if (slavirraExists)
            {
                // Try to get rid of the slavirra folders.
                bool found = false;
                foreach (RootShardInfo rootShard in DistinctShardRoots)
                {
                    // found is set when either flat folder holds any file at all, even one that
                    // ListFragments skips or deletes, so the slavirra folders are kept until both
                    // flat locations are empty of files.
                    found |= ListFragments(FS.Path.Combine(rootShard.Path, ArrivalsDirectoryName), fragIds);
                    found |= ListFragments(FS.Path.Combine(rootShard.Path, SlavirraDirectoryName), fragIds);
                }

                if (!found)
                {
                    foreach (RootShardInfo rootShard in DistinctShardRoots)
                    {
                        // The flag is cleared whatever these deletes return, so later calls no
                        // longer look in the legacy locations.
                        FileSystemUtil.SafeDeleteDirectory(FS.Path.Combine(rootShard.Path, SlavirraDirectoryName), false, bestEffort: false);
                    }

                    slavirraExists = false;
                }
            }

            return fragIds;
        }

        /// <summary>
        /// Only top-level files are examined, and the result is true when the folder contains any
        /// file, not only when a fragment was added.
        /// </summary>
        private static bool ListFragments(string fragmentFolder, List<FragmentId> fragIds)
        {
            if (!FS.Directory.Exists(fragmentFolder))
            {
                return false;
            }

            var filePaths = FS.Directory.GetFiles(fragmentFolder, "*", SearchOption.TopDirectoryOnly);
            if (Log.IsDebugEnabled && filePaths.Length > 0)
            {
                Log.DebugFormat("found {0} files in {1}.", filePaths.Length.ToString("#,##0"), fragmentFolder);
            }

            FragmentId fragId;      // reuse FragmentId container, copy when adding to list
            foreach (var path in filePaths)
            {
                // Files whose names do not parse as a fragment ID are left on disk and ignored.
                if (!FragmentId.TryParse(FS.Path.GetFileName(path), out fragId))
                {
                    continue;
                }

                // Fragments with a zero BlockId but a LegacyBlockId other than OverlayId.MinValue
                // are deleted from disk instead of being listed.
                if (fragId.BlockId == 0 && fragId.LegacyBlockId != OverlayId.MinValue)
                {
                    FileSystemUtil.SafeDeleteFile(path);
                    continue;
                }

                fragIds.Add(fragId);
            }

            if (filePaths.Length > 0)
            {
                return true;
            }

            return false;
        }

        /// <remarks>
        /// Makes sure that files left behind in the temp folder, for instance after a crash, are removed.
        /// </remarks>
        private void CleanupTempFolder(String shardRoot)
        {
            string tempPath = FS.Path.Combine(shardRoot, TempDirectoryName);
            if (FS.Directory.Exists(tempPath))
            {
                string oldTempPath = FS.Path.Combine(shardRoot, OldTempDirectoryName);
                bool delete = true;

                // If temp.old still exists, an earlier background delete did not finish, so the
                // rename is skipped and this temp folder is deleted synchronously instead.
                if (!FS.Directory.Exists(oldTempPath))
                {
                    Log.DebugFormat("Moving {0} folder to: {1}", tempPath, oldTempPath);

                    try
                    {
                        FS.Directory.Move(tempPath, oldTempPath);

                        // Do not need to delete anymore (will be deleted in background thread).
                        delete = false;
                    }
                    catch (Exception ex)
                    {
                        // Fatal exceptions propagate; any other failure falls back to the
                        // synchronous delete below.
                        if (ex.IsFatal())
                        {
                            throw;
                        }

                        Log.InfoFormat("Could not move the temp folder for background cleanup. {0}", ex.Message);
                    }
                }

                if (delete)
                {
                    Log.WarnFormat("Now deleting the temp folder {0} before starting the service.", tempPath);
                    FileSystemUtil.SafeDeleteDirectory(tempPath, true, bestEffort: true);
                }
            }

            // Re-create the empty temp directory.
            FS.Directory.CreateDirectory(tempPath, (DirectorySecurity) null);
        }

        /// <summary>
        /// Runs on a thread-pool thread; the state argument is unused and only matches the
        /// WaitCallback signature. Each root's temp.old is deleted in turn, with a warning when one
        /// delete takes longer than 5 seconds.
        /// </summary>
        private void CleanupOldTempFolder(object state)
        {
            foreach (RootShardInfo shard in DistinctShardRoots)
            {
                DateTime now = DateTime.UtcNow;
                var oldTempPath = FS.Path.Combine(shard.Path, OldTempDirectoryName);
                Log.DebugFormat("Deleting old temp folder: {0}", oldTempPath);
                FileSystemUtil.SafeDeleteDirectory(oldTempPath, true, bestEffort: false);
                Log.Debug("Done deleting old temp folder");

                var elapsedOld = DateTime.UtcNow - now;
                if (elapsedOld > TimeSpan.FromSeconds(5))
                {
                    Log.WarnFormat("Long delay of ({0}s) to clean up the temp folder: {1}", (int) elapsedOld.TotalSeconds, oldTempPath);
                }
            }
        }

        /// <summary>
        /// Tries the primary fragment name, then the secondary one if the primary is unset or not
        /// found; returns null with fragmentFound false when neither name is set or found.
        /// </summary>
        private string GetLegacyArrivalsFragmentPath(FragmentId fragmentId, out bool fragmentFound)
        {
            fragmentFound = false;
            string storePath = null;
            if (fragmentId.IsPrimaryNameSet)
            {
                storePath = GetLegacyArrivalsFragmentPath(fragmentId.PrimaryFragmentName, out fragmentFound);
            }

            if (!fragmentFound && fragmentId.IsSecondaryNameSet)
            {
                storePath = GetLegacyArrivalsFragmentPath(fragmentId.SecondaryFragmentName, out fragmentFound);
            }

            return storePath;
        }

        /// <summary>
        /// Looks for the name as a flat file directly in the arrivals folder, then in the slavirra
        /// folder beside it, both under the root the base store picks for that name; e.g. for name
        /// N it checks &lt;root&gt;/arrivals/N, then &lt;root&gt;/slavirra/N.
        /// </summary>
        private string GetLegacyArrivalsFragmentPath(string fragmentName, out bool fragmentFound)
        {
            string storePath = FS.Path.Combine(GetRootFolder(fragmentName), fragmentName);

            fragmentFound = false;
            if (FS.File.Exists(storePath))
            {
                // Try the arrivals folder first in case the file is in both folders.
                fragmentFound = true;
                return storePath;
            }

            storePath = FS.Path.Combine(FS.Path.Combine(base.GetRootFolder(fragmentName), SlavirraDirectoryName), fragmentName);
            if (FS.File.Exists(storePath))
            {
                fragmentFound = true;
                return storePath;
            }

            return null;
        }
    }
}
