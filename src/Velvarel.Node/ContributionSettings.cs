/*
 * Describes the contribution section of the node configuration as a ConfigurationElement. Each
 * typed property reads and writes the element's attribute bag by name, and unset attributes fall
 * back to the default in their ConfigurationProperty attribute. GetDefaultContributionFolder picks
 * a folder on the local drive with the most free space. It returns an empty string when no drive
 * qualifies or drive enumeration fails.
 */
using System;
using System.Configuration;
using System.IO;
using Velvarel.Core;
using Velvarel.Core.Configuration;
using Velvarel.Core.FS;

namespace Velvarel.Node
{
    public class ContributionSettings : ConfigurationElement
    {
        /// <summary>
        /// Folder name that GetDefaultContributionFolder appends to the root of the chosen drive.
        /// </summary>
        private const string DefaultContributionFolder = "VelvarelContribution";

        /// <summary>
        /// Marked required, so configuration loading fails if the attribute is absent, even though
        /// a default of false is declared.
        /// </summary>
        [ConfigurationProperty("enabled", DefaultValue = false, IsRequired = true)]
        public bool Enabled
        {
            get { return (bool)this["enabled"]; }
            set { this["enabled"] = value; }
        }

        /// <summary>
        /// ContributionHost connects to this network resource only when Credentials are present and
        /// valid.
        /// </summary>
        [ConfigurationProperty("fragmentStorePath", IsRequired = false)]
        public string FragmentStorePath
        {
            get { return this["fragmentStorePath"] as string; }
            set { this["fragmentStorePath"] = value; }
        }

        [ConfigurationProperty("storageDivisions", IsRequired = false)]
        public FragmentStoreDivisionCollection StorageDivisions
        {
            get { return this["storageDivisions"] as FragmentStoreDivisionCollection; }
            set { this["storageDivisions"] = value; }
        }

        /// <summary>
        /// Assigning null stores a fresh CredentialsSettings instead, so this setter never stores
        /// null.
        /// </summary>
        [ConfigurationProperty("credentials", IsRequired = false, DefaultValue = null)]
        public CredentialsSettings Credentials
        {
            get { return this["credentials"] as CredentialsSettings; }
            set { this["credentials"] = value ?? new CredentialsSettings(); }
        }

        [ConfigurationProperty("port", DefaultValue = 0, IsRequired = false)]
        public int Port
        {
            get { return (int)this["port"]; }
            set { this["port"] = value; }
        }

        /// <summary>
        /// ContributionHost parses this with IPAddress.TryParse. The empty default, or any text
        /// that does not parse, leaves the control client's local endpoint unset.
        /// </summary>
        [ConfigurationProperty("localAddress", DefaultValue = "", IsRequired = false)]
        public string LocalAddress
        {
            get { return (string)this["localAddress"]; }
            set { this["localAddress"] = value; }
        }

        /// <summary>
        /// When false, ContributionHost still creates the storage agent and hands it to the
        /// statistics service, but never starts it.
        /// </summary>
        [ConfigurationProperty("enableBackgroundTasks", DefaultValue = true, IsRequired = false)]
        public bool EnableBackgroundTasks
        {
            get { return (bool)this["enableBackgroundTasks"]; }
            set { this["enableBackgroundTasks"] = value; }
        }

        /// <summary>
        /// Cast to uint and handed to ContributionAgent as its move concurrency.
        /// </summary>
        [ConfigurationProperty("concurrentMoves", DefaultValue = 2, IsRequired = false)]
        public int ConcurrentMoves
        {
            get { return (int)this["concurrentMoves"]; }
            set { this["concurrentMoves"] = value; }
        }

        [ConfigurationProperty("logicalVolumeSize", DefaultValue = 0, IsRequired = false)]        
        public int LogicalVolumeSize
        {
            get { return (int)this["logicalVolumeSize"]; }
            set { this["logicalVolumeSize"] = value; }
        }

        /// <summary>
        /// When true, ContributionHost.AdjustSettings removes the upload and download throttles
        /// whatever rates a task carries. Disk throttling is unaffected.
        /// </summary>
        [ConfigurationProperty("ignoreThrottle", DefaultValue = false, IsRequired = false)]
        public bool IgnoreThrottle
        {
            get { return (bool)this["ignoreThrottle"]; }
            set { this["ignoreThrottle"] = value; }
        }

        [ConfigurationProperty("enablePortForwarding", DefaultValue = true, IsRequired = false)]
        public bool EnablePortForwarding
        {
            get { return (bool)this["enablePortForwarding"]; }
            set { this["enablePortForwarding"] = value; }
        }

        [ConfigurationProperty("testFragmentConfirmAction", DefaultValue = "NotSpecified", IsRequired = false)]
        public string TestFragmentConfirmAction
        {
            get { return this["testFragmentConfirmAction"] as string; }
            set { this["testFragmentConfirmAction"] = value; }
        }

        /// <summary>
        /// Keeps only drives that are fixed or removable and ready, and remembers the one with
        /// strictly more free space than any seen before, so a tie keeps the earlier drive. For
        /// example, a fixed drive with 50 GB free and a removable drive with 120 GB free yield the
        /// removable drive's root combined with DefaultContributionFolder.
        /// </summary>
        public static string GetDefaultContributionFolder()
        {
            try
            {
                DriveInfo[] allDrives = DriveInfo.GetDrives();
                // Starting from 0 means a drive with no free space is never chosen, and if every
                // drive has none the result is the empty string.
                var bestDriveSpace = 0L;
                DriveInfo bestDrive = null;
                foreach (DriveInfo drive in allDrives)
                {
                    if ((drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Removable) && drive.IsReady)
                    {
                        var freeSpace = drive.TotalFreeSpace;
                        if (freeSpace > bestDriveSpace)
                        {
                            bestDriveSpace = freeSpace;
                            bestDrive = drive;
                        }
                    }
                }

                if (bestDrive != null)
                {
                    return Velvarel.Core.FS.Path.Combine(bestDrive.RootDirectory.FullName, DefaultContributionFolder);
                }
            }
            catch (Exception e)
            {
                // Non-fatal failures from drive queries are swallowed, so the caller gets the
                // empty string. Exceptions that ExceptionUtil.IsFatal reports as fatal propagate.
                if (ExceptionUtil.IsFatal(e))
                    throw;
            }

            return string.Empty;
        }
    }
}
