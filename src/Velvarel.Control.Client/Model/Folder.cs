using System.Collections.Generic;
using Velvarel.Core;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents a cloud folder, owned by a node and shared with others.
    /// </summary>
    [ModelSerializable]
    public class Folder
    {
        public ulong Id { get; set; }

        public string Name { get; set; }

        public OverlayId OwnerNodeId { get; set; }

        /// <summary>
        /// Gets or sets the key the folder's files are encrypted with.
        /// </summary>
        public byte[] EncryptionKey { get; set; }

        public IList<FolderPermission> PermissionsGranted { get; set; }

        /// <summary>
        /// Nullable, so an absent value stays distinct from 0; both limits range 0 to 65535, in
        /// versions and days.
        /// </summary>
        public ushort? MaximumFileVersions { get; set; }

        public ushort? MaximumFileAgeInDays { get; set; }
    }
}
