/*
 * Holds the node's synchronization settings as a configuration element: the folder mapping
 * collection, transfer and cache options, and a business-hours schedule with separate upload and
 * download bandwidth values. Start and end times are stored with the date stripped so that only
 * the time of day matters. IsBusinessHour combines the BusinessDays flags with that time window,
 * and the Effective bandwidth properties use it with the current local time to pick the
 * business-hours or off-hours value.
 */
using Velvarel.Core.Configuration;
using System;
using System.Configuration;

namespace Velvarel.Node
{
    /// <summary>
    /// Provides programmatic access to the synchronization configuration data stored in the application configuration file.
    /// </summary>
    public class SyncSettings : ConfigurationElement
    {
        /// <summary>
        /// These are public const fields, so their values are compiled into any assembly that reads
        /// them, and changing one requires rebuilding those callers.
        /// </summary>
        public const int MaxParallelUploadConnectionsDefault = 103;
        public const int MaxParallelDownloadConnectionsDefault = 103;
        public const int MinimumDefaultBandwidthKbps = 128;
        public const double CapacityThrottleBuffer = 0.8;
        public const double DownloadCapacityThrottleDefaultBuffer = 0.2;
        public const double UploadCapacityThrottleDefaultBuffer = 0.5;

        public SyncSettings()
        {
            // Default window is 08:00 to 18:00. Both assignments go through the setters, which
            // keep only hour, minute and second.
            BusinessHourStartTime = new DateTime(1, 1, 1, 8, 0, 0);
            BusinessHoursEndTime = new DateTime(1, 1, 1, 18, 0, 0);
        }

        /// <summary>
        /// IsRequired means the loader rejects a section that omits this attribute, even though a
        /// DefaultValue is declared.
        /// </summary>
        [ConfigurationProperty("enabled", IsRequired = true, DefaultValue = false)]
        public bool Enabled
        {
            get { return (bool)this["enabled"]; }
            set { this["enabled"] = value; }
        }

        [ConfigurationProperty("folderMapping", IsRequired = false)]
        public SyncFolderMappingCollection FolderMappings
        {
            // Read with "as", so a stored object of another type comes back as null rather than
            // throwing.
            get { return this["folderMapping"] as SyncFolderMappingCollection; }
            set { this["folderMapping"] = value; }
        }

        [ConfigurationProperty("businessHourStartTime", IsRequired = false)]
        public DateTime BusinessHourStartTime
        {
            get { return (DateTime)this["businessHourStartTime"]; }
            // Only the time of day is kept, on day 0001-01-01, and sub-second parts are dropped.
            // For example, 2024-03-05 08:30:15.750 is stored as 0001-01-01 08:30:15.
            set { this["businessHourStartTime"] = new DateTime(1, 1, 1, value.Hour, value.Minute, value.Second); }
        }

        [ConfigurationProperty("businessHourEndTime", IsRequired = false)]
        public DateTime BusinessHoursEndTime
        {
            get { return (DateTime)this["businessHourEndTime"]; }
            set { this["businessHourEndTime"] = new DateTime(1, 1, 1, value.Hour, value.Minute, value.Second); }
        }

        /// <summary>
        /// Defaults to Monday through Friday. Any combination of flags can be configured.
        /// </summary>
        [ConfigurationProperty("businessDays", IsRequired = false, DefaultValue = ThrottleDayOfWeek.Monday | ThrottleDayOfWeek.Tuesday | ThrottleDayOfWeek.Wednesday | ThrottleDayOfWeek.Thursday | ThrottleDayOfWeek.Friday)]
        public ThrottleDayOfWeek BusinessDays
        {
            get { return (ThrottleDayOfWeek)this["businessDays"]; }
            set { this["businessDays"] = value; }
        }

        [ConfigurationProperty("businessHoursBandwidth", IsRequired = false, DefaultValue = 0)]
        public int BusinessHoursBandwidth
        {
            get { return (int)this["businessHoursBandwidth"]; }
            set { this["businessHoursBandwidth"] = value; }
        }

        [ConfigurationProperty("businessHoursDownloadBandwidth", IsRequired = false, DefaultValue = 0)]
        public int BusinessHoursDownloadBandwidth
        {
            get { return (int)this["businessHoursDownloadBandwidth"]; }
            set { this["businessHoursDownloadBandwidth"] = value; }
        }

        [ConfigurationProperty("offHoursBandwidth", IsRequired = false, DefaultValue = 0)]
        public int OffHoursBandwidth
        {
            get { return (int)this["offHoursBandwidth"]; }
            set { this["offHoursBandwidth"] = value; }
        }

        [ConfigurationProperty("offHoursDownloadBandwidth", IsRequired = false, DefaultValue = 0)]
        public int OffHoursDownloadBandwidth
        {
            get { return (int)this["offHoursDownloadBandwidth"]; }
            set { this["offHoursDownloadBandwidth"] = value; }
        }

        [ConfigurationProperty("makeTemporaryCopy", IsRequired = false, DefaultValue = false)]
        public bool MakeTemporaryCopy
        {
            get { return (bool)this["makeTemporaryCopy"]; }
            set { this["makeTemporaryCopy"] = value; }
        }

        [ConfigurationProperty("temporaryCopyPath", IsRequired = false)]
        public String TemporaryCopyPath
        {
            get { return (String)this["temporaryCopyPath"]; }
            set { this["temporaryCopyPath"] = value; }
        }

        [ConfigurationProperty("fragmentTransferThreshold", IsRequired = false, DefaultValue = 100)]
        public int FragmentTransferThreshold
        {
            get { return (int)this["fragmentTransferThreshold"]; }
            set { this["fragmentTransferThreshold"] = value; }
        }

        [ConfigurationProperty("startingUploadParallelConnections", IsRequired = false, DefaultValue = 8)]
        public int StartingUploadParallelConnections
        {
            get { return (int)this["startingUploadParallelConnections"]; }
            set { this["startingUploadParallelConnections"] = value; }
        }

        [ConfigurationProperty("startingDownloadParallelConnections", IsRequired = false, DefaultValue = 20)]
        public int StartingDownloadParallelConnections
        {
            get { return (int)this["startingDownloadParallelConnections"]; }
            set { this["startingDownloadParallelConnections"] = value; }
        }

        [ConfigurationProperty("globalCachePath", IsRequired = false, DefaultValue = "")]
        public string GlobalCachePath
        {
            get { return (string)this["globalCachePath"]; }
            set { this["globalCachePath"] = value; }
        }

        [ConfigurationProperty("globalCacheQuota", IsRequired = false, DefaultValue = (ulong)0)]
        public ulong GlobalCacheQuota
        {
            get { return (ulong)this["globalCacheQuota"]; }
            set { this["globalCacheQuota"] = value; }
        }

        [ConfigurationProperty("datasetTotalSize", IsRequired = false, DefaultValue = 0.0)]
        public double DatasetTotalSize
        {
            get { return (double)this["datasetTotalSize"]; }
            set { this["datasetTotalSize"] = value; }
        }

        [ConfigurationProperty("datasetRateOfChange", IsRequired = false, DefaultValue = 0.0)]
        public double DatasetRateOfChange
        {
            get { return (double)this["datasetRateOfChange"]; }
            set { this["datasetRateOfChange"] = value; }
        }

        public int EffectiveUploadBandwidth
        {
            get
            {
                // This reads DateTime.Now, so the result follows the machine's local clock and
                // time zone, and it can change between two reads around a window boundary.
                if (IsBusinessHour(DateTime.Now))
                    return BusinessHoursBandwidth;

                return OffHoursBandwidth;
            }
        }

        public int EffectiveDownloadBandwidth
        {
            get
            {
                if (IsBusinessHour(DateTime.Now))
                    return BusinessHoursDownloadBandwidth;

                return OffHoursDownloadBandwidth;
            }
        }

        public Boolean IsBusinessHour(DateTime currentTime)
        {
            // DayOfWeek counts Sunday as 0 through Saturday as 6, so Sunday becomes bit 0 and
            // Monday becomes bit 1 (value 2). The test only works if ThrottleDayOfWeek uses those
            // same bit positions.
            ThrottleDayOfWeek throttleDay = (ThrottleDayOfWeek)(1 << (int)currentTime.DayOfWeek);

            // Not within business day.
            if ((BusinessDays & throttleDay) == 0)
                return false;

            var startTime = BusinessHourStartTime.TimeOfDay;
            var endTime = BusinessHoursEndTime.TimeOfDay;

            // When start is not after end, the window lies within one day and both ends are
            // inclusive. With 08:00 to 18:00, 18:00:00 counts but 18:00:01 does not. If start
            // equals end, only that exact instant matches.
            if (startTime <= endTime)
                return currentTime.TimeOfDay >= startTime && currentTime.TimeOfDay <= endTime;

            // A start later than the end means the window crosses midnight. With 22:00 to 06:00,
            // 23:30 and 05:00 match but 12:00 does not. The day check above uses the day of
            // currentTime, so 02:00 on a day missing from BusinessDays is excluded even when the
            // previous evening was a business day.
            return currentTime.TimeOfDay <= endTime || currentTime.TimeOfDay >= startTime;
        }
    }
}
