using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents throttle constants
    /// </summary>
    [ModelSerializable]
    public class ThrottleConstants
    {
        /// <summary>
        /// These constants are not serialized, because ThrottleConstantsSerializer writes only the
        /// properties.
        /// </summary>
        public const long ContributionDiskThrottle = 50; // bytes per second
        public const long ConfirmBatchSizeLimit = 1000; // bytes
        public const long ConfirmBackoffLimit = 3600; // seconds; 1 Hour

        /// <summary>
        /// Only these two properties get defaults, and the others start at zero. 104857600 is 100 ×
        /// 1024 × 1024.
        /// </summary>
        public ThrottleConstants()
		{
			BytesPerVirtualNode = 104857600; // 100 MB
			MinimumVirtualNodes = 100;
		}

        /// <summary>
        /// Gets or sets the double value that represents the number of bits per second per byte of quota.
        /// </summary>
        public double BpsPerContributionByte { get; set; }

        public long MinimumPledge { get; set; }

		/// <summary>
		/// Gets or sets the bytes per node.
		/// </summary>
		/// <value>The bytes per node.</value>
		public long BytesPerVirtualNode { get; set; } // bytes per virtual node

		/// <summary>
		/// Gets or sets the minimum number of nodes allowed to this account.
		/// </summary>
		/// <value>The minimum number of nodes allowed to this account.</value>
		public int MinimumVirtualNodes { get; set; } // number of virtual nodes

        public long MinimumBitRate { get; set; }
	}
}
