using System.IO;
using Velvarel.Control.Client.Model;
using Velvarel.Node.Contribution.Seeding;
using FS = Velvarel.Core.FS;

namespace Velvarel.Storage.Node.Contribution
{
    /// <summary>
    /// The main fragment store, with arrivals and seeding stores built over the same top-level
    /// shards.
    /// </summary>
    public class FragmentFileStore : ShardedFileStore
    {
        public SeedingFileStore SeedFileStore { get; private set; }
        public ArrivalsFileStore ArrivalsFileStore { get; private set; }

        /// <summary>
        /// Creates a new file store that is sharded across different disks, starting at the specified
        /// directory. Each file store corresponds to a single disk.
        /// </summary>
        /// <param name="rootFolder">Path to where one of the file stores located</param>
        public FragmentFileStore(string rootFolder) : base(rootFolder, 3)
        {
            // Uses the shards the base computed from rootFolder, so all three stores share one
            // shard layout. Arrival directories are always allowed to be created here.
            SeedFileStore = new SeedingFileStore(TopLevelShards);
            ArrivalsFileStore = new ArrivalsFileStore(TopLevelShards, false);
        }

        public FragmentFileStore(RootShardInfo[] topLevelShards, bool doNotCreateDirectories = false)
            : base(topLevelShards, 3)
        {
            SeedFileStore = new SeedingFileStore(topLevelShards);
            ArrivalsFileStore = new ArrivalsFileStore(topLevelShards, doNotCreateDirectories);
        }

        /// <summary>
        /// Returns a read-only stream that the caller must dispose, or null when no store has the
        /// fragment. FileShare.Read lets other readers open the same file at the same time.
        /// </summary>
        public FileStream ReadFragment(FragmentId fragmentId)
        {
            bool fragmentExists;
            var fileName = GetFragmentPath(fragmentId, out fragmentExists);

            // GetFragmentPath is virtual, so the call above already used the override below, which
            // searches the seeding store as well.
            if (!fragmentExists)
            {
                // Look through the arrivals store too in case the fragment has recently arrived but hasn't been put in main store yet
                fileName = ArrivalsFileStore.GetFragmentPath(fragmentId, out fragmentExists);
                if (!fragmentExists)
                {
                    return null;
                }
            }

            return FS.File.Open(fileName, FS.FileMode.Open, FS.FileAccess.Read, FS.FileShare.Read);
        }

        /// <summary>
        /// Return the file that holds the specified fragment. Checks seeding store and arrival store
        /// </summary>
        /// <param name="fragmentId">Fragment ID to look up</param>
        /// <param name="fragmentExists">Will be set to true if such a fragment exists</param>
        /// <returns>Path to the file holding the fragment (exists or not)</returns>
        public override string GetFragmentPath(FragmentId fragmentId, out bool fragmentExists)
        {
            var fragmentPath = base.GetFragmentPath(fragmentId, out fragmentExists);
            if (fragmentExists)
            {
                return fragmentPath;
            }

            var archivePath = ArrivalsFileStore.GetFragmentPath(fragmentId, out fragmentExists);
            if (fragmentExists)
            {
                return archivePath;
            }

            var seedPath = SeedFileStore.GetFragmentPath(fragmentId, out fragmentExists);
            if (fragmentExists)
            {
                return seedPath;
            }

            // On a miss this is the main-store path and fragmentExists is false, so callers get
            // the location where the fragment would belong.
            return fragmentPath;
        }
    }
}
