/*
 * Locates and lists seed fragment files kept in a "seeding" subfolder under each shard root of the
 * inherited sharded store. Every path is built in three steps: the block name picks a root folder,
 * the sharded block directory sits beneath it, and the fragment file name is added last. A lookup
 * tries a fragment's primary name before its secondary one. Listing a block's directory renames
 * files in the old naming format to the new format before reporting them.
 */
using System.Collections.Generic;
using System.IO;
using log4net;
using Velvarel.Control.Client.Model;
using Velvarel.Core.FS;
using Velvarel.Storage.Node.Contribution;
using Directory = Velvarel.Core.FS.Directory;
using File = Velvarel.Core.FS.File;
using Path = Velvarel.Core.FS.Path;

namespace Velvarel.Node.Contribution.Seeding
{
    /// <summary>
    /// Provides the seeding fragment storage for a cloud blockset.
    /// </summary>
    public sealed class SeedingFileStore : ShardedFileStore
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SeedingFileStore));

        private const string SeedingDirectoryName = "seeding";

        public SeedingFileStore(RootShardInfo[] topLevelShards) 
            : base(topLevelShards, 3)
        {
        }

        public override string GetRootFolder(int shardIndex)
        {
            // Both overloads append the same subfolder, so each shard keeps its seeding files
            // apart from whatever else the base class puts in its root.
            return Velvarel.Core.FS.Path.Combine(base.GetRootFolder(shardIndex), SeedingDirectoryName);
        }

        public override string GetRootFolder(string shard)
        {
            return Velvarel.Core.FS.Path.Combine(base.GetRootFolder(shard), SeedingDirectoryName);
        }

        /// <summary>
        /// Returns null, with fragmentExists false, when neither name is set. If the primary file
        /// is missing, the secondary path replaces it only when a secondary name is set. So with
        /// both names set and neither file present the secondary path is returned, and with only a
        /// primary name the missing primary path is returned.
        /// </summary>
        public override string GetFragmentPath(FragmentId fragmentId, out bool fragmentExists)
        {
            string fragmentPath = null;
            fragmentExists = false;

            if (fragmentId.IsPrimaryNameSet)
            {
                fragmentPath = GetFragmentPath(fragmentId.PrimaryBlockName, fragmentId.PrimaryFragmentName);
                fragmentExists = File.Exists(fragmentPath);
            }

            if (!fragmentExists && fragmentId.IsSecondaryNameSet)
            {
                fragmentPath = GetFragmentPath(fragmentId.SecondaryBlockName, fragmentId.SecondaryFragmentName);
                fragmentExists = File.Exists(fragmentPath);
            }

            return fragmentPath;
        }

        internal List<FragmentId> ListNewSeedFragments(BlockId blockId)
        {
            string blockName = blockId.Name;
            string rootPath = GetRootFolder(blockName);
            string path = ShardedDirectoryUtil.GetShardedBlockPath(rootPath, blockName);

            var newFragments = new List<FragmentId>();
            // Only files directly inside the block directory are considered. Names that FragmentId
            // cannot parse are skipped without being renamed or reported.
            var fragmentFiles = Directory.GetFiles(path, "*", SearchOption.TopDirectoryOnly);
            foreach (var fragmentFile in fragmentFiles)
            {
                FragmentId fragId;
                if (!FragmentId.TryParse(Path.GetFileName(fragmentFile), out fragId))
                {
                    continue;
                }

                if (!fragId.IsPrimaryNameSet && !fragId.IsSecondaryNameSet)
                {
                    // file has been renamed into old naming format so reset the block IDs and get the new format name
                    // from the generated fragment id.
                    string filename;
                    // A current block ID takes priority and gives the file its primary name; only
                    // when that ID is absent is the legacy ID used, giving the secondary name.
                    if (blockId.Id != null)
                    {
                        fragId.BlockId = blockId.Id.Value;
                        filename = fragId.PrimaryFragmentName;
                    }
                    else
                    {
                        fragId.LegacyBlockId = blockId.LegacyId.Value;
                        filename = fragId.SecondaryFragmentName;
                    }

                    string tempName = Path.Combine(path, filename);
                    // A file that cannot be moved is left out of the result, so callers only see
                    // renamed fragments whose file now has the name built from the assigned ID.
                    if (!FileSystemUtil.SafeMoveFile(fragmentFile, tempName, false))
                    {
                        continue;
                    }
                }

                newFragments.Add(fragId);
            }

            if (Log.IsDebugEnabled)
            {
                Log.DebugFormat("Found {0} seed fragments in {1}.", newFragments.Count, path);
            }

            return newFragments;
        }

        private string GetFragmentPath(string blockName, string fragmentName)
        {
            // The block name picks the shard root, so the primary and secondary names of one
            // fragment may resolve under different roots.
            string rootPath = GetRootFolder(blockName);
            string path = ShardedDirectoryUtil.GetShardedBlockPath(rootPath, blockName);
            return Path.Combine(path, fragmentName);
        }
    }
}
