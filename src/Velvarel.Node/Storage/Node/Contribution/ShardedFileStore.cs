namespace Velvarel.Storage.Node.Contribution
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using Velvarel.Control.Client.Model;
    using Velvarel.Core;
    using Velvarel.Core.FS;
    using Velvarel.Node;

    using log4net;

    /// <summary>
    /// A file-backed fragment store that shards files into directories to avoid exponential performance
    /// degradation in extremely large directories.
    /// </summary>
    public class ShardedFileStore
    {
        #region Static members

        /// <summary>
        /// Shared logger.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(ShardedFileStore));

        /// <summary>
        /// Mapping from string to numeric value for one hexadecimal digit; includes lowercase and uppercase
        /// to accept and parse fragment names.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> ShardDigits =
            new System.Collections.Generic.Dictionary<string, int>(11 + 11);

        /// <summary>
        /// The regular expression used to determine if there is a match for the shard parser.
        /// </summary>
        private static readonly Regex ShardParserExpression = new Regex("^[0-9a-fA-F]+$");

        /// <summary>
        /// Initializes static members of the <see cref="ShardedFileStore"/> class.
        /// </summary>
        static ShardedFileStore()
        {
            for (int i = 0; i < 10; i++)
            {
                ShardDigits.Add(i.ToString(), i);
            }

            // Hex letters are added in both cases, so the table holds 22 keys and matches its
            // capacity. Indexing it with anything that is not a single hex character throws
            // KeyNotFoundException.
            for (int i = 10; i < 16; i++)
            {
                ShardDigits.Add(i.ToString("x"), i);
                ShardDigits.Add(i.ToString("X"), i);
            }
        }

        #endregion Static members

        #region Instance members

        /// <summary>
        /// The top-level directory of the storage tree, which may comprise multiple volumes.
        /// </summary>
        private readonly RootShardInfo[] topLevelShards;

        /// <summary>
        /// The number of directory levels in which fragments will be sharded.
        /// </summary>
        private readonly int shardingLevels;

        /// <summary>
        /// Initializes a new instance of the <see cref="ShardedFileStore"/> class that will store fragments across
        /// sharded directories within the specified root folder.
        /// </summary>
        /// <param name="rootFolder">The root directory for the sharded store.</param>
        /// <param name="shardingLevels">The number of directory levels to use for sharding files; defaults to 3.</param>
        public ShardedFileStore(string rootFolder, int shardingLevels = 3)
            : this(InitializeTopLevelShards(rootFolder), shardingLevels)
        {
        }

        /// <summary>
        /// Represents the top-level root shards of a sharded file store.
        /// </summary>
        public class RootShardInfo
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="RootShardInfo"/> class with a path.
            /// </summary>
            /// <param name="path">The folder path.</param>
            public RootShardInfo(string path)
            {
                this.Path = path;

                // A new root accepts puts until GetTotalStorageSpace measures its free space.
                this.CanAcceptPuts = true;
            }

            /// <summary>
            /// Gets the path of the root shard.
            /// </summary>
            public string Path { get; private set; }

            /// <summary>
            /// Gets or sets a value specifying whether this RootShard can accept new fragments being put .
            /// </summary>
            public bool CanAcceptPuts { get; set; }
        }

        /// <summary>
        /// Intializes a new instance of the ShardedFileStore with a custom array of top-level shards; this allows
        /// sharding one storage layer across multiple volumes.  The TopLevelShards must contain exactly 16 entries
        /// (one for each first hex digit).  Two entries may be the same RootShardInfo, but no RootShardInfo can
        /// occur twice in the list.  The upper nibbles of fragment names determine the index into the array; for
        /// example, the first sixteenth of fragments (from 000000-0FFFFF) would be stored in indexes 0-15 while
        /// the last sixteenth (from F0000000-FFFFFFFF) would be stored in the last sixteen elements 240-255.
        /// </summary>
        /// <param name="topLevelShards">An array of 16 top-level shard root folders</param>
        /// <param name="shardingLevels">The number of directory levels to use for sharding files; defaults to 3.</param>
        protected ShardedFileStore(RootShardInfo[] topLevelShards, int shardingLevels = 3)
        {
            this.shardingLevels = shardingLevels;
            // For example, a depth of 3 gives "000", and a depth of 0 gives an empty string, which
            // GetRootFolder maps to index 0.
            this.MinimumShard = string.Empty.PadRight(shardingLevels, '0');
            this.topLevelShards = topLevelShards;

            if (this.DistinctShardRoots != null)
            {
                throw new InvalidOperationException("Can only initialize the sharded store once");
            }

            this.DistinctShardRoots = new System.Collections.Generic.HashSet<RootShardInfo>();

            // One entry is needed per leading hex digit.
            if (topLevelShards.Length != 16)
            {
                throw new ArgumentException("exactly sixteen top-level shards required");
            }

            RootShardInfo lastShardRoot = null;
            // Entries that share a RootShardInfo must sit next to each other. For example,
            // [A,A,B,B,...] is accepted, but [A,B,A,...] is rejected. FindNextSibling relies on
            // this when it skips a root it has just scanned.
            foreach (var shardRoot in topLevelShards)
            {
                if (string.IsNullOrEmpty(shardRoot.Path))
                {
                    throw new ArgumentException("shard roots must not be null or empty");
                }

                // A run of the same object is checked only once. A later reappearance after a
                // different root is caught just below.
                if (lastShardRoot != shardRoot)
                {
                    // RootShardInfo does not override Equals, so this is a reference check.
                    if (this.DistinctShardRoots.Contains(shardRoot))
                    {
                        throw new ArgumentException("cannot interleave shards");
                    }

                    // Path comparison is ordinal and case-sensitive, so two objects whose paths
                    // differ only in case both pass.
                    if (this.DistinctShardRoots.FirstOrDefault(x => x.Path.Equals(shardRoot.Path)) != null)
                    {
                        throw new ArgumentException("must use the same RootShardInfo object for the same root path");
                    }

                    lastShardRoot = shardRoot;
                    this.DistinctShardRoots.Add(shardRoot);
                }
            }
        }

        /// <summary>
        /// Gets an expression that matches a valid shard string.
        /// </summary>
        public static Regex ShardParser
        {
            get { return ShardParserExpression; }
        }

        /// <summary>
        /// Gets the fully qualified directory name of the root directory without any sharding.
        /// </summary>
        public string GlobalDirectoryName
        {
            get { return this.GetRootFolder(this.MinimumShard); }
        }

        /// <summary>
        /// Gets a hash of the separate physical filesystem directories that shards are placed; if managing storage on separate volumes
        /// this will contain multiple path references.
        /// </summary>
        public System.Collections.Generic.HashSet<RootShardInfo> DistinctShardRoots { get; private set; }

        /// <summary>
        /// Gets the smallest shard name that could be used by this storage tree; this is a string of zeros of the correct length
        /// for the specified sharding depth.
        /// </summary>
        public string MinimumShard { get; private set; }

        /// <summary>
        /// Gets an array of the sixteen top-level shard folders; array indices are correctly mapped to the first characters
        /// of the fragment names.
        /// </summary>
        protected RootShardInfo[] TopLevelShards
        {
            get { return this.topLevelShards; }
        }

        /// <summary>
        /// Creates a divided <see cref="ShardedFileStore.RootShardInfo"/>.
        /// </summary>
        /// <param name="settings">Configuration of contribution.</param>
        /// <returns>A <see cref="ShardedFileStore.RootShardInfo"/>.</returns>
        public static RootShardInfo[] LoadShardMap(ContributionSettings settings)
        {
            var topLevelShards = new RootShardInfo[16];

            if (settings.StorageDivisions == null || settings.StorageDivisions.Count == 0)
            {
                var shardRoot = new RootShardInfo(settings.FragmentStorePath);
                for (int i = 0; i < topLevelShards.Length; i++)
                {
                    topLevelShards[i] = shardRoot;
                }

                Log.InfoFormat("using {0} for all fragment storage.", topLevelShards[0].Path);
            }
            else
            {
                // int.Parse throws on a start that is not hex. SortedList.Add throws on two
                // divisions with the same start. A start above F runs index up to 16, and the
                // assignment below then throws.
                var divisions = new SortedList<int, string>(topLevelShards.Length);
                foreach (FragmentStoreDivision division in settings.StorageDivisions)
                {
                    divisions.Add(int.Parse(division.DivisionStart, NumberStyles.HexNumber), division.DivisionPath);
                }

                int index = 0;
                var shardRoot = new RootShardInfo(settings.FragmentStorePath);
                // Segments maps the first index of each range to its last index. It is used only
                // for the log text.
                var segments = new SortedDictionary<int, int>();
                var start = 0;
                segments.Add(0, 0);

                // Worked example: a FragmentStorePath of C:\y plus one division starting at 8 on
                // D:\x gives indexes 0-7 to C:\y and 8-F to D:\x, and segments ends as {0:7,
                // 8:15}.
                foreach (var division in divisions)
                {
                    while (index < division.Key)
                    {
                        topLevelShards[index] = shardRoot;
                        segments[start] = index;
                        index++;
                    }

                    // A division with the same path as the current root extends its range instead
                    // of starting a new one. The same path reappearing after a different root
                    // creates a second object, which the constructor rejects.
                    if (division.Value != shardRoot.Path)
                    {
                        segments[index] = index;
                        start = index;

                        shardRoot = new RootShardInfo(division.Value);
                    }

                    // Index is not advanced here. The next pass, or the tail fill, writes this
                    // slot again with the same root.
                    topLevelShards[index] = shardRoot;
                }

                while (index < topLevelShards.Length)
                {
                    topLevelShards[index] = shardRoot;
                    index++;
                }

                // The last range always runs to index F.
                segments[start] = topLevelShards.Length - 1;

                var builder = new StringBuilder(segments.Count * 256);
                builder.AppendLine("dividing fragment storage as follows--");
                foreach (var division in segments)
                {
                    // A range covering one index is printed as a single digit instead of "X - X".
                    if (division.Key == division.Value)
                    {
                        builder.AppendFormat("      {0}: {1}", division.Key.ToString("X"), topLevelShards[division.Key].Path);
                    }
                    else
                    {
                        builder.AppendFormat("  {0} - {1}: {2}", division.Key.ToString("X"), division.Value.ToString("X"), topLevelShards[division.Key].Path);
                    }

                    builder.AppendLine();
                }

                Log.Info(builder.ToString());
            }

            return topLevelShards;
        }

        /// <summary>
        /// Determines whether the fragment is present in the current root folder.
        /// </summary>
        /// <param name="fragmentId">The fragment identifier</param>
        /// <returns>Whether the presence of the fragment was confirmed</returns>
        public bool IsFragmentPresent(FragmentId fragmentId)
        {
            bool fragmentExists;
            this.GetFragmentPath(fragmentId, out fragmentExists);
            return fragmentExists;
        }

        /// <summary>
        /// Deletes the corresponding fragment from disk, if present in the sharded store.
        /// </summary>
        /// <param name="fragmentId">The fragment identifier.</param>
        /// <returns>Whether resources were actually deleted from storage.</returns>
        public virtual bool DeleteFromStorage(FragmentId fragmentId)
        {
            bool fragmentExists;
            var fragmentPath = this.GetFragmentPath(fragmentId, out fragmentExists);
            // A missing fragment returns false without touching the disk.
            return fragmentExists && FileSystemUtil.SafeDeleteFile(fragmentPath, throwOnError: false);
        }

        /// <summary>
        /// Moves the specified fragment from the current sharded storage tree (this being the source)
        /// into the target's sharded storage tree; does not make any changes if the fragment is not
        /// present in this store.
        /// If the file already exists in the target store, it will be deleted from the source.
        /// </summary>
        /// <param name="fragmentId">The fragment identifier.</param>
        /// <param name="targetStore">The target sharded file store.</param>
        /// <returns>Whether the fragment was moved.</returns>
        public virtual bool MoveFragmentToStore(FragmentId fragmentId, ShardedFileStore targetStore)
        {
            bool fragmentExists;
            var fragmentPath = this.GetFragmentPath(fragmentId, out fragmentExists);

            if (!fragmentExists)
            {
                return false;
            }

            // The target is filed under the primary name whenever one is set, even if the source
            // file was found under the secondary name.
            var fragmentName = fragmentId.IsPrimaryNameSet ? fragmentId.PrimaryFragmentName : fragmentId.SecondaryFragmentName;
            var targetShardPath = targetStore.GetShardPath(fragmentName);
            var targetFilePath = Path.Combine(targetShardPath, fragmentName);
            FileSystemUtil.SafeCreateDirectory(Path.GetDirectoryName(targetFilePath), throwOnError: false);

            // When the target already holds the file, the source copy is removed instead of
            // overwriting it. True then means the source was deleted, not moved.
            if (!File.Exists(targetFilePath))
            {
                return FileSystemUtil.SafeMoveFile(fragmentPath, targetFilePath, throwOnError: false);
            }
            else
            {
                return FileSystemUtil.SafeDeleteFile(fragmentPath, throwOnError: false);
            }
        }

        /// <summary>
        /// Retrieves the total amount of available and total free memory in all the root shard folders.
        /// </summary>
        /// <param name="bytesAvailable">Number of bytes on the disk that can become available.</param>
        /// <param name="bytesTotal">Total number of bytes on the disk.</param>
        /// <param name="bytesFree">Total number of free bytes on the disk.</param>
        public void GetTotalStorageSpace(out long bytesAvailable, out long bytesTotal, out long bytesFree)
        {
            bytesAvailable = 0;
            bytesTotal = 0;
            bytesFree = 0;
            long available, total, free;

            foreach (RootShardInfo rootShard in this.DistinctShardRoots)
            {
                try
                {
                    PathInfo.GetDriveInfo(rootShard.Path, out available, out total, out free);
                    bytesAvailable += available;
                    bytesTotal += total;
                    bytesFree += free;

                    // The L suffix keeps the product in long arithmetic; 5 * 1024^3 is
                    // 5,368,709,120, which exceeds int.MaxValue.
                    const long FiveGB = 5L * 1024 * 1024 * 1024;
                    // CanAcceptPuts changes only here. It stays at its last value, initially true,
                    // until this method measures the root.
                    rootShard.CanAcceptPuts = available > FiveGB;
                }
                catch (Exception ex)
                {
                    // Fatal exceptions propagate. Any other failure leaves this root out of the
                    // totals and keeps its previous CanAcceptPuts value.
                    if (ex.IsFatal())
                    {
                        throw;
                    }

                    Log.WarnFormat("Failed to compute free space for {0}. {1}", rootShard.Path, ex.Message);
                }
            }
        }

        /// <summary>
        /// Provides the first shard allocated in the shard space.
        /// </summary>
        /// <returns>A three-character, hexadecimal string or null if the shard tree does not exist or has no shards.</returns>
        public string FindFirstShard()
        {
            // if sharding depth is 0, nothing is sharded...
            if (this.shardingLevels == 0)
            {
                return null;
            }

            // test for the first shard, and if it's present return it without further ado.
            if (Directory.Exists(this.GetShardPath(this.MinimumShard)))
            {
                // FindSuccessor only returns shards after its argument, so the minimum shard must
                // be tested directly.
                return this.MinimumShard;
            }

            // otherwise, attempt to find a valid next shard.
            return this.FindSuccessor(this.MinimumShard);
        }

        /// <summary>
        /// Provides the shard successor to the known shard, or NULL if there are no more valid shards in the sequence.
        /// </summary>
        /// <param name="startingShard">The known shard.</param>
        /// <returns>The subsequent shard in the sequence; <c>null</c> indicates the shard space has been exhausted.</returns>
        public string FindNextShard(string startingShard)
        {
            if (this.shardingLevels == 0)
            {
                return null;
            }

            // A null shard throws ArgumentNullException from the regex instead of this
            // ArgumentException.
            if (!this.IsValidShard(startingShard))
            {
                throw new ArgumentException(string.Format("'{0}' is not a valid shard string; {1} hex digits required", startingShard, this.shardingLevels));
            }

            return this.FindSuccessor(startingShard);
        }

        /// <summary>
        /// Provides the shard contents as an enumerable list of fragment names; this does not include sub-shard directories.
        /// </summary>
        /// <param name="shard">The <see cref="FragmentInfo.Shard"/> or <see cref="RemoteFragmentInfo.Shard"/>.</param>
        /// <returns>An array of Files representing files in the destination shard.</returns>
        /// <exception cref="ArgumentException">If the requested shard is not a valid and matches this sharded store's sharding depth</exception>
        /// <remarks>The employment of Arrays here is in acknowledgement of the fact that Directory.GetFiles() employs string arrays</remarks>
        public string[] ListShardContents(string shard)
        {
                if (!this.IsValidShard(shard))
                {
                    throw new ArgumentException(string.Format("'{0}' is not a valid shard string; three hex digits required", shard));
                }

                // GetFiles returns full paths, not bare fragment names, and throws
                // DirectoryNotFoundException if the shard directory does not exist.
                return Directory.GetFiles(this.GetShardPath(shard), "*", System.IO.SearchOption.TopDirectoryOnly);
        }

        /// <summary>
        /// Validates if the shard can allow new fragments being stored.
        /// </summary>
        /// <param name="shard">The shard to be validated.</param>
        /// <returns>Whether the Shard can accept new fragments being put</returns>
        public bool CanAcceptPuts(string shard = null)
        {
            if (string.IsNullOrEmpty(shard))
            {
                return this.topLevelShards[0].CanAcceptPuts;
            }

            // Only the first character selects the root. Null or empty uses index 0, and a non-hex
            // first character throws KeyNotFoundException.
            return this.topLevelShards[ShardDigits[shard.Substring(0, 1)]].CanAcceptPuts;
        }

        /// <summary>
        /// Gets the corresponding root folder for the shard.
        /// </summary>
        /// <param name="shard">The shard which the root folder is deliver from.</param>
        /// <returns>The root folder.</returns>
        public virtual string GetRootFolder(string shard)
        {
            if (string.IsNullOrEmpty(shard))
            {
                return this.topLevelShards[0].Path;
            }
            
            return this.topLevelShards[ShardDigits[shard.Substring(0, 1)]].Path;
        }

        /// <summary>
        /// Provides root folder that corresponds to the shard index.
        /// </summary>
        /// <param name="shardIndex">The shard index for the produced root folder.</param>
        /// <returns>The full path of the corresponding root folder.</returns>
        public virtual string GetRootFolder(int shardIndex)
        {
            // The index must be 0-15.
            return this.topLevelShards[shardIndex].Path;
        }

        #endregion Instance members

        /// <summary>
        /// Gets the fully qualified file name of an existing file with the specified fragment ID, or <c>null</c>.
        /// </summary>
        /// <param name="fragmentId">The fragment identifier.</param>
        /// <param name="fragmentExists">Whether a matching file exists in any location.</param>
        /// <returns>The path in which the fragment is located, or where it is expected to be located.</returns>
        public virtual string GetFragmentPath(FragmentId fragmentId, out bool fragmentExists)
        {
            fragmentExists = false;
            string bestPath = null;

            if (fragmentId.IsPrimaryNameSet)
            {
                var primaryName = fragmentId.PrimaryFragmentName;
                bestPath = Path.Combine(this.GetShardPath(primaryName), primaryName);
                fragmentExists = File.Exists(bestPath);
            }

            // The secondary name is tried only when the primary file was not found.
            if (!fragmentExists && fragmentId.IsSecondaryNameSet)
            {
                // We do a second test here regardless of whether we found a primary already to pick up fragments that have been
                // moved to the default file store.
                var secondaryName = fragmentId.SecondaryFragmentName;
                var secondaryPath = Path.Combine(this.GetShardPath(secondaryName), secondaryName);
                fragmentExists = File.Exists(secondaryPath);
                // If the secondary file is missing too, the primary path is kept as the expected
                // location whenever a primary name is set.
                if (fragmentExists || !fragmentId.IsPrimaryNameSet)
                {
                    // if this is the path that exists (so return it) or it's the only path we've found so far, then return it.
                    bestPath = secondaryPath;
                }
            }

            // Null is returned only when neither name is set.
            return bestPath;
        }

        /// <summary>
        /// Provides the full path of the specified shard, even if the shard does not yet exist.
        /// </summary>
        /// <param name="shard">The shard at the end of the path.</param>
        /// <returns>The selected shard's path.</returns>
        public string GetShardPath(string shard)
        {
            var shardPath = this.GetRootFolder(shard);
            if (string.IsNullOrEmpty(shard))
            {
                return shardPath;
            }

            // Each level directory is named by the whole prefix, not one character. For example,
            // "1a2bcd" at depth 3 maps to root\1\1a\1a2. A shard shorter than the depth stops
            // after its own length.
            for (int i = 0; i <= Math.Min(shard.Length, this.shardingLevels); i++)
            {
                // At i = 0 the substring is empty, and Path.Combine returns the root unchanged.
                shardPath = Path.Combine(shardPath, shard.Substring(0, i));
            }

            return shardPath;
        }

        /// <summary>
        /// Provides a list of 16 root shard paths, one for each possible first character of the fragment name.
        /// </summary>
        /// <param name="rootFolder">The sharded store's root folder.</param>
        /// <returns>An array, sixteen elements long, eg [1-16] of root folders for fragment storage; because they
        /// are all the same, shard[0] is the same as all the others.</returns>
        private static RootShardInfo[] InitializeTopLevelShards(string rootFolder)
        {
            var topLevelShards = new RootShardInfo[16];
            var rootShard = new RootShardInfo(rootFolder);
            for (int i = 0; i < topLevelShards.Length; i++)
            {
                topLevelShards[i] = rootShard;
            }

            return topLevelShards;
        }

        /// <summary>
        /// Determines whether a given shard string is valid for this store, based on its depth and content.
        /// </summary>
        /// <param name="shard">The purported shard string.</param>
        /// <returns>True if it has the right length and a valid set of characters.</returns>
        private bool IsValidShard(string shard)
        {
            // The regex runs first, so a null shard throws ArgumentNullException rather than
            // returning false. The length check ties a valid shard to this store's depth; for
            // example, "1a2" is valid only when shardingLevels is 3.
            return ShardParserExpression.IsMatch(shard) && shard.Length == this.shardingLevels;
        }

        /// <summary>
        /// Finds the shard successor from within the parent - for a shard such as 123 with siblings 120-12F, it looks for
        /// further alphabetic or further numeric shards under 123, the final character being the sought value.
        /// </summary>
        /// <param name="shard">A shard string.</param>
        /// <returns>The next valid shard string within the tree; essentially, incrementing the rightmost bits.</returns>
        private string FindSuccessor(string shard)
        {
            if (shard.Length == 0)
            {
                // you might think we want to return "0" here, but no: if shard is empty then we are at the top root;
                // we want to return a list of subdirectories available--which is numbered in the root-level
                // routine--and if we err by 1 then we find a spurious 0 directory from time to time.
                return null;
            }

            var shardParent = shard.Substring(0, shard.Length - 1);
            // The last character is the value to advance past, and the rest names the parent
            // level. For example, "12F" splits into parent "12" and value 15.
            var startingValue = int.Parse(shard.Substring(shard.Length - 1), NumberStyles.HexNumber);

            var nextValue = this.FindNextSibling(shardParent, startingValue);
            if (nextValue != null)
            {
                // Sibling directory names carry the full prefix, so only their last character is
                // appended. Its case comes from the name on disk.
                return shardParent + nextValue.Substring(nextValue.Length - 1);
            }
            
            string parentValue;
            // With no later sibling, step to the parent's successor and take its first child,
            // repeating until a parent has children. For example, past "12F" the next candidate is
            // the first child of "13".
            do
            {
                shardParent = this.FindSuccessor(shardParent);
                if (shardParent == null)
                {
                    return null;
                }

                // -1 lets a child named with 0 qualify.
                parentValue = this.FindNextSibling(shardParent, -1);
            }
            while (parentValue == null);

            return shardParent + parentValue.Substring(parentValue.Length - 1);
        }

        /// <summary>
        /// Locates the next (assuming ascending order) next sibling of a given shard subset - for a shard such as 1 and a
        /// starting value of 2 it looks for further alphabetic or further numeric values at that depth.
        /// </summary>
        /// <param name="shardParent">A shard string or null for the root.</param>
        /// <param name="startingValue">A starting *value* - 0 instead of null if you want to find a shard starting with 0.</param>
        /// <returns>The next sibling shard string, or null</returns>
        private string FindNextSibling(string shardParent, int startingValue)
        {
            String targetShard = null;

            if (string.IsNullOrEmpty(shardParent))
            {
                // Past the last top-level digit there is nothing left to search.
                if (startingValue >= this.topLevelShards.Length)
                {
                    return null;
                }

                // find the first valid root folder after the one that startingValue represents and ask what directories it has.
                string rootDirectory = null;
                // Scanning starts after startingValue, so a value of 15 finds nothing, and -1
                // starts at index 0.
                for (int i = startingValue + 1; i < this.topLevelShards.Length; i++)
                {
                    var iterFolder = this.GetRootFolder(i);
                    // Consecutive indexes usually share a root. A root whose scan found nothing is
                    // not scanned again for the following indexes.
                    if (iterFolder != rootDirectory && Directory.Exists(iterFolder))
                    {
                        var foundSubdirs = Directory.GetDirectories(iterFolder, "*", System.IO.SearchOption.TopDirectoryOnly);
                        // 16 is above every hex digit, so any match lowers it.
                        int lowest = 16;
                        foreach (var found in foundSubdirs)
                        {
                            int slashPos = found.LastIndexOf(Path.DirectorySeparatorChar);
                            string its = slashPos < 0 ? found : found.Substring(slashPos + 1);
                            int val;
                            // Only single-digit names count at the top level. Values must lie
                            // beyond startingValue, and the lowest one wins.
                            if (ShardDigits.TryGetValue(its, out val) && val < lowest && val > startingValue)
                            {
                                lowest = val;
                                targetShard = its;
                            }
                        }

                        if (targetShard != null)
                        {
                            break;
                        }

                        rootDirectory = iterFolder;
                    }
                }
            }
            else
            {
                string searchPath = this.GetShardPath(shardParent);
                if (!Directory.Exists(searchPath))
                {
                    return null;
                }

                var foundSubdirs = Directory.GetDirectories(searchPath, "*", System.IO.SearchOption.TopDirectoryOnly);
                int lowest = 16;
                foreach (var found in foundSubdirs)
                {
                    int slashPos = found.LastIndexOf(Path.DirectorySeparatorChar);
                    string its = slashPos < 0 ? found : found.Substring(slashPos + 1);
                    // Only hex names exactly one character longer than the parent count as
                    // children. Files and other directories are ignored.
                    if (ShardParser.IsMatch(its) && its.Length == shardParent.Length + 1)
                    {
                        int val = ShardDigits[its.Substring(its.Length - 1)];
                        if (val < lowest && val > startingValue)
                        {
                            lowest = val;
                            targetShard = its;
                        }
                    }
                }
            }

            return targetShard;
        }
    }
}
