using Velvarel.Core.Service;

namespace Velvarel.Core.Synchronization
{
    public class ItemVersion
    {
        public ItemVersion()
        {
        }

        /// <summary>
        /// Pairs an item with the version of its latest change.
        /// </summary>
        public ItemVersion(ItemId id, VersionElement changeVersion)
        {
            this.Id = id;
            this.ChangeVersion = changeVersion;
        }

        public ItemId Id { get; set; }

        public VersionElement ChangeVersion { get; set; }

        /// <summary>
        /// Gets or sets an optional cache of the creator's current change version used to reduce RAM/network usage.
        /// </summary>
        public SyncSummary ItemSummary { get; set; }

        public override string ToString()
        {
            return string.Format("{0} [{1}]", Id, ChangeVersion);
        }
    }
}
