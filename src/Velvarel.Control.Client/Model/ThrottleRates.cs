/*
 * Holds a client's upload and download limits and computes them from contributed space. The
 * single-space overload passes the same space as both egress and ingress.
 */
using System;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents Client throttle rates
    /// </summary>
    [ModelSerializable]
    public class ThrottleRates
    {
        public long UploadBitRate { get; set; }
        public long UploadBurstSize { get; set; }
        public long DownloadBitRate { get; set; }
        public long DownloadBurstSize { get; set; }
        public long ConcurrentRequests { get; set; }
        public long QueueLimit { get; set; }

        /// <summary>
        /// Example: egress and ingress of 10,000,000,000 bytes, bpsPerByte 0.0001 and minBitRate
        /// 500,000 give an upload rate of 1,000,000 with burst 12,500. Download is doubled to
        /// 2,000,000 with burst 25,000, and concurrent requests are 2,000,000/16,000 = 125, capped
        /// at 150. The queue limit is always 5.
        /// </summary>
        public static ThrottleRates GetThrottleRates(long effectiveEgressSpace, long effectiveIngressSpace, long minBitRate, double bpsPerByte)
        {
            var uploadBitRate = ContributionToBitRate(effectiveEgressSpace, minBitRate, bpsPerByte);
            var uploadBurstSize = BitRateToBurstSize(uploadBitRate);
            var downloadBitRate = 2 * ContributionToBitRate(effectiveIngressSpace, minBitRate, bpsPerByte);
            var downloadBurstSize = BitRateToBurstSize(downloadBitRate);
            var concurrentRequests = Math.Min(150, downloadBitRate > 0 ? downloadBitRate / 16000 : 0);
            var queueLimit = 5;

            return new ThrottleRates {
                UploadBitRate = uploadBitRate, UploadBurstSize = uploadBurstSize,
                DownloadBitRate = downloadBitRate, DownloadBurstSize = downloadBurstSize,
                ConcurrentRequests = concurrentRequests, QueueLimit = queueLimit,
            };
        }

        public static ThrottleRates GetThrottleRates(long contributedSpace, long minBitRate, double bpsPerByte)
        {
            return GetThrottleRates(contributedSpace, contributedSpace, minBitRate, bpsPerByte);
        }

        public static long BitRateToBurstSize(long bitRate)
        {
            // Burst is one eightieth of the rate but at least 1500, and a zero rate gives zero
            // burst; for example, a rate of 64,000 yields 1500.
            return bitRate != 0 ? Math.Max(1500, bitRate / 80) : 0;
        }

        private static long ContributionToBitRate(long contributedSpace, long minBitRate, double bpsPerByte)
        {
            // Zero or negative space yields 0; otherwise the product is floored at minBitRate.
            return contributedSpace > 0 ? Math.Max(minBitRate, (long)(bpsPerByte * contributedSpace)) : 0;
        }
    }
}
