namespace Velvarel.Node.Web.Models
{
    /// <summary>
    /// Simple class to model the bandwidth transfer rate information
    /// </summary>
    public class BandwidthTransferRateModel
    {
        public bool IsDownload { get; set; }
        public bool IsBusinessHours { get; set; }
        /// <summary>
        /// No range check is applied, so any float can be stored.
        /// </summary>
        public float PercentageValue { get; set; }
    }
}
