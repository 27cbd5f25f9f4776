namespace Velvarel.Node.Web.Utility
{
    /// <summary>
    /// Util for mapping from/to UI values.
    /// </summary>
    public enum TransferSpeedSuffix
    {
        /// <summary>
        /// Multiplier to the per-second unit, e.g. 5 Mbps is 5 × 1000000.
        /// </summary>
        Mbps = 1000000,
        Kbps = 1000
    }
}
