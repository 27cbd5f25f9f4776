/*
 * Description of one node: numeric key and overlay ID, owning organization and optional customer,
 * name, decommission state and dates, location, OS, software version, last-seen address and
 * geolocation.
 */
using System;
using Velvarel.Core;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
	public class NodeEntity
	{
		public uint NodeKey { get; set; }
		public OverlayId NodeId { get; set; }

		public OverlayId ManagerOrganizationId { get; set; }
        public OverlayId? CustomerId { get; set; }
		public string Name { get; set; }
		public bool Decommissioned { get; set; }
		public string DecommissionedBy { get; set; }
		public DateTime DecommissionedDate { get; set; }
		public DateTime RecommissionedDate { get; set; }
		public DateTime CreateDate { get; set; }
		public string Location { get; set; }
		public string Description { get; set; }
		public string OperatingSystem { get; set; }
		public string SoftwareVersion { get; set; }
		public object LastSeenIPAddress { get; set; }
		public uint GeoLocationId { get; set; }

		/// <summary>
		/// The hash depends only on NodeId, so nodes with the same NodeId share a hash whatever
		/// their other fields hold.
		/// </summary>
		public override int GetHashCode()
		{
			return NodeId.GetHashCode();
		}
	}
}
