/*
 * Base view model for the dashboard pages. It holds the tab list, device identity, link speeds,
 * business-hours bandwidth shares, storage amounts and out-of-box (OOBE) step state. LoadFromNode
 * pulls all of these from a node; derived models override SaveToNode to write changes back. Speeds
 * are kept as a display value plus a suffix, and bandwidth limits as percentages of capacity
 * rounded to the nearest half percent. Callers must set DatasetSizeFreeQuota and ThrottleConstants
 * before LoadFromNode when contribution is enabled.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Node.Api;
using Velvarel.Node.Application;
using Velvarel.Node.Configuration;
using Velvarel.Node.Web.Resources;
using Velvarel.Node.Web.Utility;
using log4net;

namespace Velvarel.Node.Web.Models
{
    public class MasterViewModel
    {
        private String deviceName;

        /// <summary>
        /// Business hours default to 08:00–17:00. Each tab's DependsOnStep decides whether it is
        /// disabled during OOBE.
        /// </summary>
        public MasterViewModel()
        {
            BusinessHoursStart = new TimeModel { Time = new TimeSpan(8, 0, 0) };
            BusinessHoursEnd = new TimeModel { Time = new TimeSpan(17, 0, 0) };
            ShowMinimalHeader = false;

            Tabs = new List<PageTabModel>
            {
                new PageTabModel{ Caption = _.Home, Href="/Home", ActiveClass="homeActive", IsEnabled=true, IsVisible=true, DependsOnStep=0},
                new PageTabModel{ Caption = _.General, Href="/configuration/General", ActiveClass="generalActive", IsEnabled=true, IsVisible=true, DependsOnStep=0},
                new PageTabModel{ Caption = _.Environment, Href="/configuration/Environment", ActiveClass="envActive", IsEnabled=true, IsVisible=true, DependsOnStep=1},
                new PageTabModel{ Caption = _.Folders, Href="/configuration/Folders", ActiveClass="fldActive", IsEnabled=true, IsVisible=true, DependsOnStep=2},
                new PageTabModel{ Caption = _.Contribution, Href="/configuration/ContributionSettings", ActiveClass="contActive", IsEnabled=true, IsVisible=true, DependsOnStep=2},
                new PageTabModel{ Caption = _.Bandwidth, Href="/configuration/NetworkSettings", ActiveClass="bwActive", IsEnabled=true, IsVisible=true, DependsOnStep=4}
                };

            // The css and Js cache-busting version string. 
            // This config ID MUST MATCH the config app setting in Velvarel.Node.Web.dll.config!
            CssAndJsVersion = ConfigurationManager.AppSettings["CssAndJsVersion"];
        }


        public List<PageTabModel> Tabs { get; private set; }

        public String CloudUrl { get; internal set; }

        public String DeviceName
        {
            // A null name falls back to the localized default device name.
            get { return deviceName ?? _.DefaultDeviceName; }
            set
            {
                deviceName = value;
            }
        }

        public String DeviceLocation { get; set; }

        public int DownloadSpeed
        {
            // The getter multiplies by the suffix enum's underlying integer value and divides by
            // 1000. The result therefore depends on how that enum is numbered.
            get { return (int)Math.Round((DownloadSpeedDisplay * (int)DownloadSpeedSuffix) / 1000.0); }
            set
            {
                // The setter divides by 1000 and keeps three decimals, then forces the Mbps
                // suffix. For example, 25000 becomes 25.0 and 1234567 becomes 1234.567.
                DownloadSpeedDisplay = Math.Round(value * 1000.0 / 1e+6, 3);
                DownloadSpeedSuffix = TransferSpeedSuffix.Mbps;
            }
        }

        public int UploadSpeed
        {
            get { return (int)Math.Round((UploadSpeedDisplay * (int)UploadSpeedSuffix) / 1000.0); }
            set
            {
                UploadSpeedDisplay = Math.Round(value * 1000.0 / 1e+6, 3);
                UploadSpeedSuffix = TransferSpeedSuffix.Mbps;
            }
        }

        public double DownloadSpeedDisplay { get; set; }

        public double UploadSpeedDisplay { get; set; }

        public TransferSpeedSuffix DownloadSpeedSuffix { get; set; }

        public TransferSpeedSuffix UploadSpeedSuffix { get; set; }

        public TimeModel BusinessHoursStart { get; set; }

        public TimeModel BusinessHoursEnd { get; set; }

        /// <summary>
        /// Held in whole GB units, truncated from bytes.
        /// </summary>
        public long ExcessStorageAmount { get; set; }

        public long MinimumContributionAmount { get; private set; }
        public long MaximumContributionAmount { get; set; }

        public long CommittedStorageQuota { get; set; }

        public double RateOfChange { get; set; }

        public double DatasetTotalSize { get; set; }

        public TimeSpan SeedingTime { get { return TimeSpan.FromSeconds(SeedingTimeSeconds); } }

        public int SeedingTimeSeconds { get; set; }

        public String BusinessHoursDownloadBandwidthDisplay
        {
            // For example, 50% of a speed of 20000 gives 10000, which is displayed as "10.00
            // Mbps".
            get { return FormatBandwithCapacityForDisplay(BusinessHoursDownloadBandwidthPercentage / 100f * DownloadSpeed); }
        }

        public String BusinessHoursUploadBandwidthDisplay
        {
            get { return FormatBandwithCapacityForDisplay(BusinessHoursUploadBandwidthPercentage / 100f * UploadSpeed); }
        }

        public String OffHoursDownloadBandwidthDisplay
        {
            get { return FormatBandwithCapacityForDisplay(OffHoursDownloadBandwidthPercentage / 100f * DownloadSpeed); }
        }

        public String OffHoursUploadBandwidthDisplay
        {
            get { return FormatBandwithCapacityForDisplay(OffHoursUploadBandwidthPercentage / 100f * UploadSpeed); }
        }

        public float BusinessHoursDownloadBandwidthPercentage { get; set; }

        public float OffHoursDownloadBandwidthPercentage { get; set; }

        public float OffHoursUploadBandwidthPercentage { get; set; }

        public float BusinessHoursUploadBandwidthPercentage { get; set; }

        public Boolean IsSyncEnabled { get; private set; }

        public Boolean IsSyncNode { get; set; }

        public Boolean AreSyncFoldersMapped { get; private set; }

        public Boolean IsContribEnabled { get; private set; }

        public Boolean IsStorageNode { get; set; }

        public Boolean CanContribute { get; private set; }

        public Boolean IsOobe { get; set; }

        public int CompletedStep { get; set; }

        public Boolean ShowMinimalHeader { get; set; }

        public String ButtonLabel { get; protected set; }

        public String PageName { get; set; }

        public bool IsRestrictedAccount { get; set; }

        public long DatasetSizeFreeQuota { get; set; }

        public ThrottleConstants ThrottleConstants { get; set; }

        public string FragmentStorePath { get; set; }

        public bool IsContributionFolderRequired { get; set; }

        public bool IsContributionPledgeRequired { get; set; }

        public String VelvarelPlatform { get; private set; }

        public String CssAndJsVersion { get; set; }

        
        public static void AnalyzeDataset(IList<String> paths, out Int64 totalSize, out Int64 rateOfChange)
        {
            var datasetAnalyzerService = new DatasetAnalyzerService();
            datasetAnalyzerService.AnalyzeDataset(paths, out totalSize, out rateOfChange);
        }

        /// <summary>
        /// Returns 0 bytes for an empty path or when a non-fatal exception occurs while reading
        /// free space. Fatal exceptions are rethrown.
        /// </summary>
        public static Int64 GetExcessStorage(String contribPath)
        {
            Int64 freeSpace = 0;

            try
            {
                if (!String.IsNullOrEmpty(contribPath))
                {
                    freeSpace = PathInfo.FreeSpaceForThisUser(contribPath);
                }
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex))
                {
                    throw;
                }
            }

            return freeSpace;
        }

        public virtual void LoadFromNode(Node.Api.Node node, String pageName, int completedStep, bool isOobe)
        {
            CloudUrl = node.CloudAddress.ToString();
            DeviceName = node.Name;
            DeviceLocation = node.Location;
            // The speeds are set before the percentages because RoundToNearestHalf divides by
            // them.
            DownloadSpeed = node.DownloadBandwidthCapacity;
            UploadSpeed = node.UploadBandwidthCapacity;

            BusinessHoursStart.Time = node.SyncService.BusinessHourStartTime.TimeOfDay;
            BusinessHoursEnd.Time = node.SyncService.BusinessHoursEndTime.TimeOfDay;
            BusinessHoursDownloadBandwidthPercentage = RoundToNearestHalf(node.SyncService.BusinessHoursDownloadBandwidth, DownloadSpeed);
            BusinessHoursUploadBandwidthPercentage = RoundToNearestHalf(node.SyncService.BusinessHoursUploadBandwidth, UploadSpeed);
            OffHoursDownloadBandwidthPercentage = RoundToNearestHalf(node.SyncService.OffHoursDownloadBandwidth, DownloadSpeed);
            OffHoursUploadBandwidthPercentage = RoundToNearestHalf(node.SyncService.OffHoursUploadBandwidth, UploadSpeed);

            IsSyncEnabled = node.SyncService.Enabled;
            // FolderMappings is queried only when sync is enabled.
            AreSyncFoldersMapped = IsSyncEnabled && (node.SyncService.FolderMappings.Count() > 0);

            IsContribEnabled = node.ContributionService.Enabled;
            ExcessStorageAmount = GetExcessStorage(node.NodeSettings.Contribution.FragmentStorePath) / 1024 / 1024 / 1024;
            CommittedStorageQuota = node.ContributionService.ContributionQuota / 1024 / 1024 / 1024;
            // Reset first, so that CanContribute ends false whenever contribution is disabled.
            MaximumContributionAmount = 0;
            SeedingTimeSeconds = 0;

            if (node.ContributionService.Enabled)
            {
                var constraintService = new ResourceConstraintAnalyzerService();

                // The constraint analysis reads this model's quota and throttle constants, so
                // those must be assigned before this call.
                var model = new MachineConfigModel(node) { DatasetSizeFreeQuota = DatasetSizeFreeQuota, ThrottleConstants = ThrottleConstants };
                constraintService.AnalyzeConstraints(model);

                MinimumContributionAmount = ThrottleConstants.MinimumPledge / 1024 / 1024 / 1024;
                // The value is rounded to two decimals and then cast, which truncates. For
                // example, 12.999 rounds to 13.00 and becomes 13, while 12.456 rounds to 12.46 and
                // becomes 12.
                MaximumContributionAmount = (long)Math.Round(constraintService.ContributionMaxBytes / (1024.0 * 1024 * 1024), 2);
                SeedingTimeSeconds = (int)Math.Round(constraintService.SeedingTimeMax.TotalSeconds);
            }
            // CanContribute is also false when the analyzer's maximum rounds down to 0.
            CanContribute = (MaximumContributionAmount != 0);

            IsOobe = isOobe;
            CompletedStep = completedStep;
            ButtonLabel = IsOobe ? _.Finish : _.Apply;

            VelvarelPlatform = node.VelvarelPlatform;

            PageName = pageName;

            if (IsOobe)
            {
                // With completed step 2, only the bandwidth tab (step 4) is disabled. Environment,
                // Folders and Contribution stay enabled.
                Tabs.Where(t => t.DependsOnStep > CompletedStep).ToList().ForEach(t => t.IsEnabled = false);
            }

            // Both tabs always exist because the constructor adds them. Their captions come from
            // the same resource strings used in this comparison.
            Tabs.Where(t => t.Caption == _.Contribution).FirstOrDefault().IsVisible = IsContribEnabled;
            Tabs.Where(t => t.Caption == _.Folders).FirstOrDefault().IsVisible = IsSyncEnabled;
        }

        /// <summary>
        /// The base implementation writes nothing. Derived models decide what to save.
        /// </summary>
        public virtual void SaveToNode(Velvarel.Node.Api.Node node)
        {
        }

        /// <summary>
        /// Same output as the diagnostics formatter. For example, 2 hours and 30 seconds gives "2
        /// hours, 30 seconds", and anything under one second gives "Just Now".
        /// </summary>
        protected static String FormatTimespan(TimeSpan span)
        {
            //since we aren't accounting for Leap Years, and account for 365.25 in ticks, we will rid of the units that can have a greater error (Months, Years).
            var time = string.Format("{0}{1}{2}{3}{4}", span.Days > 0 ? string.Format("{0:0} days, ", span.Days) : string.Empty,
                span.Hours > 0 ? string.Format("{0:0} hours, ", span.Hours) : string.Empty,
                span.Minutes > 0 ? string.Format("{0:0} minutes, ", span.Minutes) : string.Empty,
                span.Seconds > 0 ? string.Format("{0:0} seconds", span.Seconds) : string.Empty,
                span.TotalSeconds < 1 ? "Just Now" : string.Empty);

            return time.EndsWith(", ") ? time.Substring(0, time.Length - 2) : time;
        }

        protected static float RoundToNearestHalf(double numerator, double denominator)
        {
            // For example, 3333 / 10000 gives 33.33%; doubled that is 66.66, which rounds to 67,
            // and halving gives 33.5.
            var result = (float)((Math.Round(numerator / denominator * 100.0 * 2, MidpointRounding.AwayFromZero)) / 2);
            // A zero-over-zero input yields NaN, which is returned as 0. float.Equals treats NaN
            // as equal to itself.
            if (result.Equals(float.NaN))
            {
                return 0;
            }

            return result;
        }

        protected static String FormatBandwithCapacityForDisplay(double capacityInKbps)
        {
            // Divides by 1000 and shows two decimals. For example, 7500 becomes "7.50 Mbps".
            return String.Format("{0:0.00} {1}", (capacityInKbps * 1000) / 1E+6, TransferSpeedSuffix.Mbps);
        }
    }
}
