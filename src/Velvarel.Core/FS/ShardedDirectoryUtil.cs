using System.IO;

namespace Velvarel.Core.FS
{
    /// <summary>
    /// Provides a method for getting a block's path and another method for placing a block in a directory whose name is sharded.
    /// </summary>
    public static class ShardedDirectoryUtil
    {
        /// <summary>
        /// The block name length that does not need to be resharded.
        /// </summary>
        public const int LegacyBlockNameLength = 40;

        /// <summary>
        /// The number of levels that a block name should be sharded into.
        /// Increased to retain throughput concurrency when block store sized increased.
        /// </summary>
        public const int ShardingLevels = 3;

          /// <summary>
        /// Gets the full path including the file name of the sharded path of the block name.
        /// </summary>
        /// <param name="basePath">The base directory where the sharded directories are located.</param>
        /// <param name="blockName">The block name.</param>
        /// <returns>The full path with file name.</returns>
        public static string GetShardedBlockPath(string basePath, string blockName)
        {
            string path;
            // Only names of exactly 40 characters keep prefix sharding. Every other length is
            // sharded by its last 3 characters, so changing either constant moves existing blocks.
            bool resharded = blockName.Length == LegacyBlockNameLength;
            if (resharded)
            {
                // Preserve Legacy nested hierarchy (e.g. 0/04/040)
                path = GetShardedPath(basePath, blockName);
            }
            else
            {
                // Nest by the trailing characters (e.g. 7/78/789/...789)
                path = basePath;
                // Names of other lengths need at least 3 characters, or Substring throws. For
                // example, "abc789" becomes basePath/7/78/789/abc789.
                int start = blockName.Length - ShardingLevels;
                for(int i = 1; i <= ShardingLevels; i++)
                {
                    path = Path.Combine(path, blockName.Substring(start, i));
                }
            }
            // The full block name is always the file name under the shard directories.
            return Path.Combine(path, blockName);
        }
        
        /// <summary>
        /// Gets the full sharded path.
        /// </summary>
        /// <param name="basePath">The base directory where the sharded directories are located.</param>
        /// <param name="shard">The string to shard.</param>
        /// <returns>The full sharded path.</returns>
        public static string GetShardedPath(string basePath, string shard)
        {
            string path = basePath;
            for(int i = 1; i <= ShardingLevels; i++)
            {
                // Prefixes of growing length nest as 0/04/040 for "040...". The shard must be at
                // least 3 characters long.
                path = Path.Combine(path, shard.Substring(0, i));
            }
            return path;
        }

        /// <summary>
        /// Creates the directories if they do not exist.
        /// </summary>
        /// <param name="basePath">The base directory where the sharded directories are located.</param>
        /// <param name="blockName">The block name.</param>
        /// <returns>The full path with file name.</returns>
        public static string CreateShardedBlockPath(string basePath, string blockName)
        {
            string path = GetShardedBlockPath(basePath, blockName);
            FileSystemUtil.SafeCreateDirectory(path, false);
            return path;
        }
    }
}
