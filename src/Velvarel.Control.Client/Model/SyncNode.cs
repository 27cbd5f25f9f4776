/*
 * Holds the state of one sync node: identity, status and when and by whom it last changed, licence
 * counts and type, space usage, folders and session metrics. Its only derived value is
 * StatusReason, which combines who changed the status with a verb chosen from the current status.
 */
using System;
using System.Collections.Generic;
using Velvarel.Core;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents a node in the sync storage network.
    /// </summary>
    [ModelSerializable]
    public class SyncNode
    {
        /// <summary>
        /// Gets or sets the unique Date/Time/Sequence/Random ID
        /// </summary>
        public OverlayId Id { get; set; }

        public SyncNodeStatus Status { get; set; }

        public SyncNodeLastStatusChangedBy LastStatusChangedBy { get; set; }

        public DateTime LastStatusChangeTime { get; set; }

        public ushort NumberOfStorageCraftDesktopLicenses { get; set; }

        public ushort NumberOfStorageCraftServerLicenses { get; set; }

        public ushort NumberOfStorageCraftSBSLicenses { get; set; }

        public SyncNodeLicenseType LicenseType { get; set; }

        public long UsedSpace { get; set; }

        public long RedundantUsedSpace { get; set; }

        public DateTime CreatedDate { get; set; }

        public SyncNodeThirdPartyBundle ThirdPartyBundle { get; set; }

        public List<Folder> Folders { get; set; }
        
        public int FoldersCount { get; set; }

        public SyncSessionMetrics SyncMetrics { get; set; }

        /// <summary>
        /// This is non-empty only when LastStatusChangedBy is ServiceProvider. For example, a
        /// Deactivated node gives "Deactivated by service provider", while a status other than
        /// Normal or Deactivated leaves the verb empty.
        /// </summary>
        public string StatusReason
        {
            get
            {
                switch (LastStatusChangedBy)
                {
                    case SyncNodeLastStatusChangedBy.ServiceProvider:
                        return string.Format("{0} by service provider", GetStatusActionVerb());
                }

                return string.Empty;
            }
            // The setter discards any value, so the text is always computed from the two status
            // properties.
            private set { }
        }

        /// <summary>
        /// Includes only five properties; folders, space and metrics are left out.
        /// </summary>
        public override string ToString()
		{
			return string.Format("[NodeId={0}; CreatedDate={1}; LicenseType={2}; Status={3}; ThirdPartyBundle={4};]",
			    Id, CreatedDate, LicenseType, Status, ThirdPartyBundle);
		}

        private string GetStatusActionVerb()
        {
            switch (Status)
            {
                case SyncNodeStatus.Normal:
                    return "Activated";
                case SyncNodeStatus.Deactivated:
                    return "Deactivated";
            }

            return string.Empty;
        }
    }
}
