/*
 * Writes the four bandwidth percentages back to the node's sync service as absolute values, scaled
 * by the node's download or upload capacity.
 */
using System;

namespace Velvarel.Node.Web.Models
{
    public class BandwidthViewModel : MasterViewModel
    {
        public int PledgeTickInterval { get; set; }

        public override void SaveToNode(Api.Node node)
        {
            // Math.Round uses banker's rounding here. For example, a capacity of 10000 at 37.5%
            // stores 3750, while a capacity of 5 at 50% gives 2.5, which rounds to 2.
            node.SyncService.BusinessHoursDownloadBandwidth = (int)Math.Round((node.DownloadBandwidthCapacity * (BusinessHoursDownloadBandwidthPercentage / 100f)));
            node.SyncService.BusinessHoursUploadBandwidth = (int)Math.Round((node.UploadBandwidthCapacity * (BusinessHoursUploadBandwidthPercentage / 100f)));
            node.SyncService.OffHoursDownloadBandwidth = (int)Math.Round((node.DownloadBandwidthCapacity * (OffHoursDownloadBandwidthPercentage / 100f)));
            node.SyncService.OffHoursUploadBandwidth = (int)Math.Round((node.UploadBandwidthCapacity * (OffHoursUploadBandwidthPercentage / 100f)));
        }
    }
}
