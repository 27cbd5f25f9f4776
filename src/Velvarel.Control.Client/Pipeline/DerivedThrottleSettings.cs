namespace Velvarel.Control.Client.Pipeline
{
    public class DerivedThrottleSettings
    {
        /// <summary>
        /// A plain settings holder. The byte limits below keep their values even when this is
        /// false.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// The minimum bandwidth allocated for adaptively throttled operations.
        /// </summary>
        public uint MinimumBytesPerSecond { get; set; }

        /// <summary>
        /// The maximum bandwidth allocated for adaptively throttled operations.
        /// </summary>
        public uint MaximumBytesPerSecond { get; set; }

        /// <summary>
        /// The number of bytes that fragment upload job is allowed to lead the bandwidth calculated by the derived algorithm.
        /// </summary>
        public uint TransferLead { get; set; }
        /// <summary>
        /// Unlike the limits above, this one is per request rather than per second.
        /// </summary>
        public uint MaximumBytesPerRequest { get; set; }
    }
}
