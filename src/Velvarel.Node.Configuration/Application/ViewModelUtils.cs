using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using log4net;
using Velvarel.Node.Application.Properties;
using DriveInfo = System.IO.DriveInfo;
using DriveType = System.IO.DriveType;
using FSPath = Velvarel.Core.FS.Path;
using FSDirectory = Velvarel.Core.FS.Directory;

namespace Velvarel.Node.Application
{
	public static class ViewModelUtils
	{
		//Default values set for upload and download speed fields
		public const string DefaultUploadSpeedText = "1";
		public const string DefaultDownloadSpeedText = "5";
		public const int DatasetSizePrecision = 1;
		public const BandwidthUnits DefaultUnits = BandwidthUnits.Mbps;
		private static ILog log = LogManager.GetLogger(typeof(ViewModelUtils));

		[DllImport("mpr.dll", EntryPoint = "WNetGetConnection", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern int WNetGetConnection(
		[MarshalAs(UnmanagedType.LPTStr)] string localName,
		[MarshalAs(UnmanagedType.LPTStr)] StringBuilder remoteName,
		ref int length);

		/// <summary>
		/// Checks for drives that return type Network and the path is rooted on one of those drives.
		/// Returns true only if path is rooted and DriveType is Network.
		/// </summary>
		/// <param name="path">Path to check for mapped type</param>
		/// <returns>True only if path points to some directory on a mapped drive.</returns>
		public static bool IsPathMappedDrive(string path)
		{
			// A null or empty path, a drive list failure or a bad root all give false.
			if ( String.IsNullOrEmpty(path) )
				return false;

			DriveInfo[] drives;
			try
			{
				drives = DriveInfo.GetDrives();
			}
			catch (IOException)
			{
				return false;
			}

			string pathRoot = string.Empty;
			try
			{
				pathRoot = FSPath.GetPathRoot(@path);
			}
			catch (ArgumentException ae)
			{
				log.ErrorFormat("An error occurred trying to validate path: {0}. Error: {1}.", path, ae);
				return false;
			}

			foreach (var drive in drives)
			{
				// DriveInfo.Name has the form "C:\", so the root must match it exactly, ignoring
				// case.
				if (pathRoot.Equals(drive.Name, StringComparison.OrdinalIgnoreCase))
				{
					try
					{
						if (drive.DriveType == DriveType.Network)
							return true;
					}
					catch (IOException)
					{
					}
					// Only one drive can match a root, so the loop stops here. If reading
					// DriveType fails, the drive is treated as not mapped.
					break;
				}
			}
			return false;
		}

		/// <summary>
		/// Gets a UNC path for a mapped drive.
		/// </summary>
		/// <param name="path">Mapped drive path to convert to UNC.</param>
		/// <returns>Empty string if not a mapped drive, UNC path if a mapped drive.</returns>
		public static string GetUncPath(string path)
		{
			DriveInfo[] drives;
			string uncPath = string.Empty;
			try
			{
				drives = DriveInfo.GetDrives();
			}
			catch (IOException)
			{
				return uncPath;
			}

			var pathRoot = FSPath.GetPathRoot(path);
			// Example: "Z:\data\x" with root "Z:\" leaves the tail "data\x".
			var tailEnd = path.Replace(pathRoot, string.Empty);

			var sb = new StringBuilder(255);
			var size = sb.Capacity;

			foreach (var drive in drives)
			{
				if (pathRoot.Equals(drive.Name, StringComparison.OrdinalIgnoreCase))
				{
					try
					{
						if (drive.DriveType == DriveType.Network)
						{
							// WNetGetConnection wants the device as "Z:" without the backslash.
							// Size passes the buffer capacity in characters.
							WNetGetConnection(drive.Name.Replace("\\", string.Empty), sb, ref size);
							uncPath = FSPath.Combine(sb.ToString(), tailEnd);
						}
					}
					catch (IOException)
					{
					}
					break;
				}
			}
			return uncPath;
		}

		public static string GetBandwidthDisplay(bool useAsNeeded, int bandwidthValue, int capacity)
		{
			// As-needed uses 80% of capacity, truncated to an int: a capacity of 1250 gives 1000.
			var bandwidth = useAsNeeded ? (int)(capacity * 0.8) : bandwidthValue;
			return GetBandwidthDisplay(bandwidth);
		}

		public static string GetBandwidthDisplay(int value)
		{
			string speedText;
			BandwidthUnits units;
			GetSpeedInfo(value, out speedText, out units);
			return string.Format(CultureInfo.CurrentCulture, Resources.BandwidthValueUnitsDisplay, speedText, units);
		}

		public static string FormatBandwidthDisplay(long value, BandwidthUnits units)
		{
			return string.Format(CultureInfo.CurrentCulture, Resources.BandwidthValueUnitsDisplay, value, units);
		}

		public static void GetSpeedInfo(int speedValue, out string speedText, out BandwidthUnits units)
		{
			double size = 0;
			// Values below 1000 show as Kbps. From 1000 up they are divided by 1000 into Mbps with
			// at most two decimals, e.g. 1234 gives "1.23" Mbps and 999 gives "999" Kbps.
			if (speedValue < 1000)
			{
				units = BandwidthUnits.Kbps;
				size = speedValue;
			}
			else
			{
				units = BandwidthUnits.Mbps;
				size = (double) speedValue/1000;
			}

			speedText = string.Format("{0:0.##}", size);
		}

		public static string GetTimeSpanDisplay(TimeSpan timeSpan)
		{
			// Days are shown only for spans of at least one full day; otherwise Hours alone covers
			// 0 to 23.
			if (timeSpan.Days > 0)
			{
				return string.Format(Resources.TimeElapsedDisplayWithDays, timeSpan.Days, timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds);
			}
			else
			{
				return string.Format(Resources.TimeElapsedDisplay, timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds);
			}
		}

		public static string GetLogFilePath()
		{
			return (string) log4net.GlobalContext.Properties["LogFilePath"];
		}

		/// <summary>
		/// Display datasizeValue, up to DatasetSizePrecision (0.1)
		/// </summary>
		public static string GetDatasizeValueDisplay(double datasizeValue)
		{
			return string.Format(CultureInfo.CurrentCulture, "{0:0.#}", datasizeValue);
		}

		/// <summary>
		/// Take the text value of a datasize TextBox input and truncate any digits past DatasetSizePrecision (0.1) and return the resulting value.
		/// </summary>
		public static double ConvertDatasizeText(string datasizeText)
		{
			double datasizeValue;
			if (!double.TryParse(datasizeText, out datasizeValue))
			{
				datasizeValue = 0;
			}
			// Unparseable or negative input becomes 0. The result is rounded, not cut, to one
			// decimal: 2.46 gives 2.5.
			if (datasizeValue < 0)
			{
				datasizeValue = 0;
			}
			return Math.Round(datasizeValue, DatasetSizePrecision);
		}

		public static string GetSizeString(long size)
		{
			// this is in bytes so should show up in bytes
			if (size == 0)
			{
				return string.Format("{0} bytes", size);
			}

			// this is the minimum value so make sure it's shown as that
			if (size < 107374182)
			{
				size = 107374182;
			}

			// Below 1 GiB the size shows as GB with one decimal. From 1 GiB up to 1 TiB it shows
			// as whole GB, floored, so 1.9 GiB gives "1 GB". From 1 PiB up it shows as PB, and
			// everything in between as TB, both with two decimals.
			if (size < 1073741824)
			{
				return string.Format("{0:F1} GB", Math.Round((double)size / (1024.0 * 1024.0 * 1024.0), DatasetSizePrecision));
			}
			else if (size < 1099511627776)
			{
				return string.Format("{0:F0} GB", (int)Math.Floor((double)size / (1024.0 * 1024.0 * 1024.0)));
			}
			else if (size >= 1125899906842624)
			{
				return string.Format("{0:F} PB", (double)size / (1024.0 * 1024.0 * 1024.0 * 1024.0 * 1024.0));
			}
			else
			{
				return string.Format("{0:F} TB", (double)size / (1024.0 * 1024.0 * 1024.0 * 1024.0));
			}
		}

		public static bool IsPathRemote(string path)
		{
			// Only the UNC form ("\\server\share") counts as remote; mapped drive letters do not.
			return !string.IsNullOrEmpty(path) && path.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase);
		}

		public static bool IsFolderMappedLocally(string localPath, string cloudFolderNoLocalMapping)
		{
			// A null or empty local path, or one equal to the sentinel text (ignoring case), means
			// the folder is not mapped locally.
			return !string.IsNullOrEmpty(localPath) && string.Compare(localPath, cloudFolderNoLocalMapping, true, CultureInfo.CurrentCulture) != 0;
		}

		public static bool IsPathValid(string path)
		{
			bool isValidPath = false;
			if (!string.IsNullOrEmpty(path) && !PathContainsInvalidCharacters(path))
			{
				// Remote paths only need to resolve to a full path, and any exception means
				// invalid. Local paths must exist and be rooted.
				if (IsPathRemote(path))
				{
					try
					{
						isValidPath = !string.IsNullOrEmpty(FSPath.GetFullPath(path));
					}
					catch
					{
						isValidPath = false;
					}
				}
				else
				{
					try
					{
						isValidPath = FSDirectory.Exists(path) && FSPath.IsPathRooted(path);
					}
					catch (ArgumentException ae)
					{
						log.ErrorFormat("An error occurred trying to validate path: {0}. Error: {1}.", path, ae);
					}
				}
			}
			return isValidPath;
		}

		// Same as ReplaceInvalidPathCharacters except returns if invalid characters are found (true/false)
		/// <summary>
		/// Checks a path to determine if it contains any invalid characters.
		/// </summary>
		/// <param name="pathToClean">Path to check for invalid characters</param>
		/// <returns>True if path has any invalid characters.</returns>
		public static bool PathContainsInvalidCharacters(string pathToClean)
		{
			var charFound = false;
			// this finds invalid path chars (e.g. |, ")
			foreach (var c in Path.GetInvalidPathChars())
			{
				if (pathToClean.Contains(c.ToString()))
				{
					charFound = true;
					break;
				}
			}
			return charFound;
		}

		/// <summary>
		/// Checks and cleans a path of any invalid characters and returns the cleaned path back.
		/// </summary>
		/// <param name="pathToClean">Path to clean of invalid characters.</param>
		/// <returns>Path with invalid characters removed.</returns>
		public static string ReplaceInvalidPathCharacters(string pathToClean)
		{
			return ReplaceInvalidPathCharacters(pathToClean, string.Empty);
		}

		// this replaces invalid path chars (e.g. |, ")
		private static string ReplaceInvalidPathCharacters(string pathToClean, string replacementValue)
		{
			string cleanedPath = pathToClean;
			// this replaces invalid path chars (e.g. |, ")
			foreach (var c in Path.GetInvalidPathChars())
			{
				// Each invalid character is replaced everywhere it occurs. The public overload
				// replaces it with an empty string, which removes it.
				if (cleanedPath.Contains(c.ToString()))
				{
					cleanedPath = cleanedPath.Replace(c.ToString(), replacementValue);
				}
			}
			return cleanedPath;
		}
	}
}
