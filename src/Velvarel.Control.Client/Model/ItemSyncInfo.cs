/*
 * Serializable record of one item's sync state: its id, creation and change versions, optional
 * modified time, summary and optional last change version.
 */
namespace Velvarel.Control.Client.Model
{
    using Core.Serialization;

    using Core.Synchronization;

    [ModelSerializable]
    public class ItemSyncInfo
    {
        public ItemId ItemId { get; set; }

        public VersionElement CreationVersion { get; set; }

        public VersionElement ChangeVersion { get; set; }

        public System.DateTime? ModifiedTimeUtc { get; set; }

        public SyncSummary Summary { get; set; }

        public VersionElement? LastChangeVersion { get; set; }

        public override string ToString()
        {
            // Doubled braces print literal braces, so the result reads like "{ id version }".
            return string.Format("{{ {0} {1} }}", this.ItemId, this.ChangeVersion);
        }
    }
}
