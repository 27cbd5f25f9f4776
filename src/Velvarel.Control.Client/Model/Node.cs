/*
 * Holds a node as cloud control registers it: its id and secret key, its names, its optional
 * customer, its sync and storage roles, and what it last reported about software, operating
 * system, address, volume and battery.
 */
using System.Net;
using Velvarel.Core;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents a node registered with cloud control: its identity, and its sync and storage roles.
    /// </summary>
    [ModelSerializable]
    public class Node
    {
        public OverlayId Id { get; set; }

        /// <summary>
        /// An OverlayId like Id; NodeRestoreResult carries the new value a restore gives a node.
        /// </summary>
        public OverlayId SecretKey { get; set; }

        public string Name { get; set; }

        public string LocationDescription { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Nullable, so a node may be sent with no customer.
        /// </summary>
        public OverlayId? CustomerId { get; set; }

        public string CustomerName { get; set; }

        public SyncNode SyncNode { get; set; }

        public StorageNode StorageNode { get; set; }

        public string SoftwareVersion { get; set; }

        public string OperatingSystem { get; set; }

        public IPEndPoint LastSeenIPAddress { get; set; }

        /// <summary>
        /// The volume figures and HasBattery are nullable, so null means no value was set.
        /// </summary>
        public long? VolumeSize { get; set; }

        public long? VolumeFreeSpace { get; set; }

        public bool? HasBattery { get; set; }
    }
}
