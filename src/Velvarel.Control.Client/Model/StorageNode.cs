using System;
using System.Net;
using Velvarel.Core;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents the location of a node
    /// </summary>
    public struct NodeLocation
    {
        public string Country { get; set; }
        public string Region { get; set; }   // state and/or province
        public string City { get; set; }
        public string PostalCode { get; set; }
        public float Latitude { get; set; }  // degrees north (+) or south (-) of the equator
        public float Longitude { get; set; }  // degrees east (+) or west (-) of the prime meridian
        public short AreaCode { get; set; }
        public short MetroCode { get; set; }
    }

    /// <summary>
    /// Represents a storage node.
    /// </summary>
    [ModelSerializable]
    public class StorageNode
    {
        public StorageNode() { }

        /// <summary>
        /// Gets or sets the unique Date/Time/Sequence/Random ID
        /// </summary>
        public OverlayId Id { get; set; }

        public StorageNodeType Type { get; set; }

        public StorageNodeStatus Status { get; set; }

        public StorageNodeLastStatusChangedBy LastStatusChangedBy { get; set; }

        public DateTime LastStatusChangeTime { get; set; }

        public IPEndPoint IPEndPoint { get; set; }

        public DateTime LastHeartBeatTime { get; set; }

        public long VolumeSize { get; set; }

        public long VolumeFreeSpace { get; set; }

        public long PledgedSpace { get; set; }

        public long ComputedContributedSpace { get; set; }

        /// <summary>
        /// Gets or sets the percentage up time of a storage node based on its metrics.
        /// </summary>
        public float PercentageUpTime { get; set; }

        /// <summary>
        /// Gets or sets the availability percentage of a storage node based on its metrics.
        /// </summary>
        public double Availability { get; set; }

        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Builds a sentence from Status, which supplies the verb, and LastStatusChangedBy, which
        /// supplies the reason. For example, Suspended with SuspendUnavailableNodes gives
        /// "Suspended since it has less than 80% availability". Any other changer yields an empty
        /// string.
        /// </summary>
        public string StatusReason
        {
            get
            {
                switch (LastStatusChangedBy)
                {
                    case StorageNodeLastStatusChangedBy.Admin:
                        return string.Format("{0} by velvarel admin", GetStatusActionVerb());

                    case StorageNodeLastStatusChangedBy.BCheckTest:
                        return string.Format("{0} since it passed training", GetStatusActionVerb());

                    case StorageNodeLastStatusChangedBy.SuspendTrainingNodes:
                        return String.Format("{0} since it was never able to get out of training", GetStatusActionVerb());

                    case StorageNodeLastStatusChangedBy.SuspendUnavailableNodes:
                        return string.Format("{0} since it has less than 80% availability", GetStatusActionVerb());

                    case StorageNodeLastStatusChangedBy.ServiceProvider:
                        return string.Format("{0} by service provider", GetStatusActionVerb());
                }

                return string.Empty;
            }
            // Assignments are ignored, and the value always comes from Status and
            // LastStatusChangedBy.
            private set { }
        }

        public ContributionMetrics Metrics { get; set; }

        public override string ToString()
        {
            return string.Format(
                "[NodeId={0}; IPEndPoint={1}; Status={2}; Type={3}; CreatedDate={4}; LastHeartBeatTime={5}",
                this.Id, this.IPEndPoint, this.Status, this.Type.ToString(), this.CreatedDate, this.LastHeartBeatTime);
        }

        /// <summary>
        /// Maps Status to the verb used in StatusReason. Statuses not listed give an empty string,
        /// which leaves the reason text without a verb.
        /// </summary>
        private string GetStatusActionVerb()
        {
            switch (Status)
            {
                case StorageNodeStatus.Normal:
                    return "Activated";
                case StorageNodeStatus.Suspended:
                    return "Suspended";
                case StorageNodeStatus.Deactivated:
                    return "Deactivated";
                case StorageNodeStatus.Training:
                    return "Placed in training";
            }

            return string.Empty;
        }
    }
}
