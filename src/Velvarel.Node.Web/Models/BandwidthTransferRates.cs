/*
 * Wraps a list of bandwidth transfer rate models in a single object.
 */
using System.Collections.Generic;

namespace Velvarel.Node.Web.Models
{
    public class BandwidthTransferRates
    {
        public List<BandwidthTransferRateModel> TransferRates { get; set; }
    }
}
