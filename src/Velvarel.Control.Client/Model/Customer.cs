/*
 * Holds a customer record that cloud control serializes through the model serializer: its overlay
 * id, names and description, the managing organization's id, a node count, a contact address and
 * several license counts.
 */
using Velvarel.Core;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents a customer of an organization, whose nodes the organization manages.
    /// </summary>
    [ModelSerializable]
    public class Customer
    {
        public OverlayId Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public OverlayId ManagerOrganizationId { get; set; }

        public int NumberOfNodes { get; set; }

        public string ContactEmail { get; set; }

        public string ConnectWiseCompanyId { get; set; }

        /// <summary>
        /// The license counts are ushort, so each holds 0 to 65535.
        /// </summary>
        public ushort ClientLicenseCount { get; set; }

        public ushort ServerLicenseCount { get; set; }

        public ushort StorageCraftDesktopLicenseCount { get; set; }

        public ushort StorageCraftServerLicenseCount { get; set; }

        public ushort StorageCraftSBSLicenseCount { get; set; }
    }
}
