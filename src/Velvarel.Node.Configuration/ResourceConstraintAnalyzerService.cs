/*
 * Works out how much a node can safely contribute and how long a backup would take to seed, using
 * the machine config model. It first checks that throttle constants and upload and download
 * bandwidth figures exist. It then averages a weekly upload throughput from the business-hours and
 * off-hours throttles. Next it steps through growing pledge sizes, asking the model for the
 * throttle rates each pledge needs, until it finds the largest pledge within bandwidth and free
 * space. Set FreeSpaceShouldBeConstraint before calling AnalyzeConstraints, and read the result
 * properties only after it returns true.
 */
namespace Velvarel.Node.Configuration
{
    using System;
    using Velvarel.Control.Client.Model;
    using Velvarel.Core;
    using Velvarel.Node.Application;

    public class ResourceConstraintAnalyzerService : IResourceConstraintAnalyzerService
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ResourceConstraintAnalyzerService));

        private static readonly TimeSpan lengthOfDay = new TimeSpan(24, 0, 0);

        /// <summary>
        /// Read during AnalyzeConstraints; when true and the volume reports nonzero free space,
        /// pledges are capped at free space plus space already contributed.
        /// </summary>
        public bool FreeSpaceShouldBeConstraint { get; set; }

        public long ContributionMaxBytes { get; private set; }

        public TimeSpan SeedingTimeMax { get; private set; }

        public TimeSpan SeedingTimeMin { get; private set; }

        public long RateOfChangeMaxBytes { get; private set; }

        /// <summary>
        /// Returns false without touching any result property when the required data is missing, so
        /// earlier values survive; on true all four result properties are rewritten.
        /// </summary>
        public bool AnalyzeConstraints(IMachineConfigModel model)
        {
            if (!CheckDataRequirements(model))
            {
                return false;
            }

            long contributedBytesMatching;
            long effectiveBandwidth = CalculateAverageEffectiveThroughput(model);

            const long contributionMaxBytesImplicit = 3377699720527872L; // Arbitrary large number which can be set by the user.

            long contributedBytesMax;
            long uploadBitRateMax;
            long uploadBitRateMatching;
            long downloadBitRateMax;
            long downloadBitRateMatching;
            CalculateContributionConstraints(
                model,
                FreeSpaceShouldBeConstraint,
                out contributedBytesMax,
                out contributedBytesMatching,
                out uploadBitRateMax,
                out uploadBitRateMatching,
                out downloadBitRateMax,
                out downloadBitRateMatching);

            // Clamps the searched maximum to the fixed ceiling below, so ContributionMaxBytes
            // never exceeds it.
            if (contributedBytesMax > contributionMaxBytesImplicit)
            {
                contributedBytesMax = contributionMaxBytesImplicit;
            }

            ContributionMaxBytes = contributedBytesMax;

            long minimumUploadBitRate;
            long minimumDownloadBitRate;
            // Gets the throttle rates for the pledge actually used, the smaller of the selected
            // quota and the computed maximum; the upload rate is then taken out of the backup
            // throughput below.
            model.GetThrottleRates(Math.Min(model.SelectedStorageQuota, ContributionMaxBytes), out minimumUploadBitRate, out minimumDownloadBitRate);

            // Tests the Backup bit rather than equality, so any combined node type that includes
            // Backup also gets seeding figures.
            if (((int)model.NodeTypesDesired & (int)NodeTypes.Backup) == (int)NodeTypes.Backup)
            {
                const double gigabyte = 1024.0 * 1024.0 * 1024.0;
                // DatasetTotalSize is in binary gigabytes, so 2.5 becomes 2,684,354,560 bytes
                // before the redundancy expansion is applied.
                var datasetSizeBytesWithExpansion = (long)(model.DatasetTotalSize * gigabyte);

                datasetSizeBytesWithExpansion = GetSizeFromExpansion(datasetSizeBytesWithExpansion);

                SeedingTimeMin = CalculateTransferDuration(datasetSizeBytesWithExpansion, effectiveBandwidth);
                // The slowest seeding time uses only the bandwidth left after the upload throttle
                // needed for the contribution, and RateOfChangeMaxBytes uses the same remainder.
                SeedingTimeMax = CalculateTransferDuration(datasetSizeBytesWithExpansion, effectiveBandwidth - minimumUploadBitRate);
                RateOfChangeMaxBytes = CalculateMaximumRateOfChange(effectiveBandwidth - minimumUploadBitRate);
            }
            else
            {
                SeedingTimeMin = new TimeSpan(0);
                SeedingTimeMax = new TimeSpan(0);
                RateOfChangeMaxBytes = 0;
            }

            return true;
        }

        /// <summary>
        /// Fails when throttle constants are null, or when, for either direction, neither both
        /// time-of-day throttles nor the capacity are positive.
        /// </summary>
        private static bool CheckDataRequirements(IMachineConfigModel model)
        {
            if (model.ThrottleConstants == null)
            {
                return false;
            }

            var settings = model.NodeSettings;
            var isUploadBandwidthKnown = IsBandwidthKnown(settings.Sync.BusinessHoursBandwidth, settings.Sync.OffHoursBandwidth, settings.UploadBandwidthCapacity);
            var isDownloadBandwidthKnown = IsBandwidthKnown(settings.Sync.BusinessHoursDownloadBandwidth, settings.Sync.OffHoursDownloadBandwidth, settings.DownloadBandwidthCapacity);
            if (!isUploadBandwidthKnown || !isDownloadBandwidthKnown)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Example: capacity 10000 gives 10,000,000, business hours 9:00 to 17:00 (8 h) throttled
        /// at 2000 give 2,000,000, and the unthrottled off hours take 80% of capacity, 8,000,000.
        /// The business-day average is (8*2,000,000 + 16*8,000,000)/24 = 6,000,000. With 5 business
        /// days the weekly average is (5*6,000,000 + 2*8,000,000)/7 = 6,571,428. Non-business days
        /// use the off-hours rate for the whole day.
        /// </summary>
        private static long CalculateAverageEffectiveThroughput(IMachineConfigModel model)
        {
            var syncSettings = model.NodeSettings.Sync;
            var capacity = (long)model.NodeSettings.UploadBandwidthCapacity * 1000;
            var numberBusinessDays = Util.CountSetFlags((long)syncSettings.BusinessDays);
            var numberNonBusinessDays = 7 - numberBusinessDays;

            var businessTime = CalculateTimeSpan(syncSettings.BusinessHourStartTime.TimeOfDay, syncSettings.BusinessHoursEndTime.TimeOfDay);
            var offTime = lengthOfDay - businessTime;

            var offBW = GetEffectiveThrottle(syncSettings.OffHoursBandwidth * 1000, capacity);
            var businessBit = businessTime.TotalHours * GetEffectiveThrottle(syncSettings.BusinessHoursBandwidth * 1000, capacity);
            var offBit = offTime.TotalHours * GetEffectiveThrottle(syncSettings.OffHoursBandwidth * 1000, capacity);

            var businessHourEffectiveThroughput = (long)((businessBit + offBit) / lengthOfDay.TotalHours);
            var weeklyEffectiveThroughput = ((businessHourEffectiveThroughput * numberBusinessDays) + (offBW * numberNonBusinessDays)) / 7;
            return weeklyEffectiveThroughput;
        }

        private static bool IsBandwidthKnown(int businessHoursValue, int offHoursValue, int capacity)
        {
            return (businessHoursValue > 0 && offHoursValue > 0) || capacity > 0;
        }

        /// <summary>
        /// A zero throttle is replaced by 80% of capacity.
        /// </summary>
        private static long GetEffectiveThrottle(long throttleValue, long capacity)
        {
            if (throttleValue == 0)
            {
                return (long)(0.8 * capacity);
            }
            else
            {
                return throttleValue;
            }
        }

        /// <summary>
        /// Handles windows that cross midnight, so 22:00 to 06:00 gives 24 h minus 16 h, or 8 h;
        /// equal start and end give a full 24 h.
        /// </summary>
        private static TimeSpan CalculateTimeSpan(TimeSpan start, TimeSpan end)
        {
            // the start time is before the end
            if (start < end)
            {
                return end - start;
            }

            // the start time is after the end
            return lengthOfDay - (start - end);
        }

        /// <summary>
        /// A zero bit rate yields TimeSpan.MaxValue. Integer division truncates to whole seconds:
        /// 1,000,000 bytes at 3,000,000 bit/s is 8,000,000/3,000,000 = 2 s.
        /// </summary>
        private static TimeSpan CalculateTransferDuration(long bytesToTransfer, long effectiveBitRate)
        {
            if (effectiveBitRate == 0)
            {
                return TimeSpan.MaxValue;
            }

            var totalBits = bytesToTransfer * 8;
            var timeToTransfer = totalBits / effectiveBitRate;

            const int TimeSpanTicksPerSecond = 10000000;

            return TimeSpan.FromTicks(timeToTransfer * TimeSpanTicksPerSecond);
        }

        /// <summary>
        /// Treats the rate as bits per second over a full day: 8,000,000 gives 8,000,000*86,400/8 =
        /// 86,400,000,000 bytes.
        /// </summary>
        private static long CalculateMaximumRateOfChange(long effectiveBitRate)
        {
            var maximumChangePeMachineInbits = (long)(effectiveBitRate * lengthOfDay.TotalSeconds);
            var maximumChangePerMachineInBytes = maximumChangePeMachineInbits / 8;
            return maximumChangePerMachineInBytes;
        }

        /// <summary>
        /// Zero counts as no setting, so (500, 0) gives 500; if both are zero the result is 0,
        /// which NormalizeBandwidth then replaces with 80% of capacity.
        /// </summary>
        private static int MinBandwidth(int a, int b)
        {
            if (a > 0 && b == 0)
            {
                return a;
            }

            if (a == 0 && b > 0)
            {
                return b;
            }

            return Math.Min(a, b);
        }

        private static long NormalizeBandwidth(long bandwidth, int capacity)
        {
            if (bandwidth == 0)
            {
                return (long)(0.8 * capacity);
            }

            return bandwidth;
        }

        /// <summary>
        /// Returns all zeros for a node that is exactly Backup. Otherwise it takes the tighter of
        /// the two time-of-day throttles per direction as the budget. It tracks the first pledge
        /// that covers the expanded dataset and the last pledge before any limit is broken.
        /// </summary>
        private static void CalculateContributionConstraints(IMachineConfigModel model, bool freeSpaceShouldBeConstraint, out long contributedBytesMax, out long contributedBytesMatching, out long uploadBitRateMax, out long uploadBitRateMatching, out long downloadBitRateMax, out long downloadBitRateMatching)
        {
            uploadBitRateMax = downloadBitRateMax = contributedBytesMax = uploadBitRateMatching = downloadBitRateMatching = contributedBytesMatching = 0;

            if (model.NodeTypesDesired == NodeTypes.Backup)
            {
                return;
            }

            var settings = model.NodeSettings;

            long uploadBandwidth = MinBandwidth(settings.Sync.BusinessHoursBandwidth, settings.Sync.OffHoursBandwidth);
            long downloadBandwidth = MinBandwidth(settings.Sync.BusinessHoursDownloadBandwidth, settings.Sync.OffHoursDownloadBandwidth);
            uploadBandwidth = NormalizeBandwidth(uploadBandwidth, model.NodeSettings.UploadBandwidthCapacity);
            downloadBandwidth = NormalizeBandwidth(downloadBandwidth, model.NodeSettings.DownloadBandwidthCapacity);

            // A node that is both kinds may spend only 80% of the throttle budget on contribution.
            var maxUsage = model.NodeTypesDesired == NodeTypes.Both ? 0.8 : 1;

            uploadBandwidth = (long)((uploadBandwidth * 1000L) * maxUsage);
            downloadBandwidth = (long)((downloadBandwidth * 1000L) * maxUsage);

            var foundMax = false;
            var foundMatching = false;
            long pledgeStep = 0;

            const double gigabyte = 1024.0 * 1024.0 * 1024.0;
            var datasetSizeBytesWithExpansion = GetSizeFromExpansion((long)(model.DatasetTotalSize * gigabyte));

            // Zero free space or a disabled flag means free space sets no limit.
            var freeSpaceBytesLimit = model.ContributionVolumeFreeSpace == 0 || !freeSpaceShouldBeConstraint
                                          ? long.MaxValue
                                          : model.ContributionVolumeFreeSpace + model.ContributedSpace;

            // The first pass tests the minimum contribution from the thresholds; later passes test
            // multiples of PledgeTickInterval gigabytes. The loop runs until both the matching and
            // the maximum pledge are found.
            for (; !foundMax || !foundMatching; pledgeStep += model.PledgeTickInterval * (1024L * 1024 * 1024))
            {
                var testPledge = pledgeStep == 0 ? ResourceConstraintAnalysisThresholds.GetContributedBytesMinimum(model) : pledgeStep;

                long testUploadRate;
                long testDownloadRate;
                model.GetThrottleRates(testPledge, out testUploadRate, out testDownloadRate);

                // The matching pledge is the first tested pledge strictly larger than the expanded
                // dataset.
                if (!foundMatching && testPledge > datasetSizeBytesWithExpansion)
                {
                    foundMatching = true;
                    contributedBytesMatching = testPledge;
                    uploadBitRateMatching = testUploadRate;
                    downloadBitRateMatching = testDownloadRate;
                    log.DebugFormat("Contribution values found to match dataset. datasetSizeBytesWithExpansion={0}, contributedBytesMatching={1}, uploadBitRateMatching={2}, downloadBitRateMatching={3}.", datasetSizeBytesWithExpansion, contributedBytesMatching, uploadBitRateMatching, downloadBitRateMatching);
                }

                // The first pledge that breaks a limit is not recorded, so the maximum stays at
                // the previous pledge, or 0 if the minimum already fails. The log therefore prints
                // that previous value.
                if (!foundMax && (testUploadRate > uploadBandwidth || testDownloadRate > downloadBandwidth || testPledge > freeSpaceBytesLimit))
                {
                    foundMax = true;
                    log.DebugFormat("Max value found.  uploadRate={0}, smallestUpload={1}, downloadRate={2}, smallestDownload={3}, testPledge={4}, freeSpace={5}, contributionBits={6}.", testUploadRate, uploadBandwidth, testDownloadRate, downloadBandwidth, testPledge, freeSpaceBytesLimit, contributedBytesMax);
                    continue;
                }

                if (!foundMax)
                {
                    contributedBytesMax = testPledge;
                    uploadBitRateMax = testUploadRate;
                    downloadBitRateMax = testDownloadRate;
                }
            }
        }

        /// <summary>
        /// Scales by TargetFragments/MinFragments of the block format, so 100 bytes with 12/8
        /// become 150; without a block format the size is returned unchanged.
        /// </summary>
        private static long GetSizeFromExpansion(long datasetSizeBytes)
        {
            const short HigherRedundancySchemeClientId = 1; // HR
            var blockFormat = BlockFormat.GetBlockFormat(HigherRedundancySchemeClientId);
            if (blockFormat != null)
            {
                var redundancyFactor = blockFormat.TargetFragments / (double)blockFormat.MinFragments;
                return (long)(datasetSizeBytes * redundancyFactor);
            }

            return datasetSizeBytes;
        }
    }
}
