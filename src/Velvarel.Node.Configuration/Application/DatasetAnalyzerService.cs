/*
 * Walks each given folder tree, adding up the sizes of all files and, separately, of files written
 * in the last seven days, then averages the second total into a daily rate. Cancel sets a flag
 * that the walk checks at each folder, and the walk then ends with OperationCanceledException.
 * IsCompleted turns true only after a full run. Reset clears both flags before the next run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Velvarel.Node.Sync;
using DirectoryInfo = Velvarel.Core.FS.DirectoryInfo;
using FileInfo = Velvarel.Core.FS.FileInfo;
using FSDirectory = Velvarel.Core.FS.Directory;

namespace Velvarel.Node.Application
{
	/// <summary>
	/// Measures the folders to sync: their total size, and the daily change estimated from the files written lately.
	/// </summary>
	public class DatasetAnalyzerService : IDatasetAnalyzerService
	{
		// Files written within this many days count towards the daily change.
		private const int ChangeWindowDays = 7;

		private volatile bool isCompleted;
		private volatile bool isCanceled;

		public bool IsCompleted
		{
			get { return isCompleted; }
		}

		public bool IsCanceled
		{
			get { return isCanceled; }
		}

		public void AnalyzeDataset(IList<string> datasetPaths, out long totalSize, out long dailyRateOfChange)
		{
			long size = 0;
			long changed = 0;
			var changedSince = DateTime.UtcNow.AddDays(-ChangeWindowDays);
			foreach (var path in datasetPaths)
			{
				// Paths that are null, empty or not existing folders are skipped and add nothing.
				if (!string.IsNullOrEmpty(path) && FSDirectory.Exists(path))
				{
					Measure(new DirectoryInfo(path), true, changedSince, ref size, ref changed);
				}
			}

			totalSize = size;
			// This is integer division: 7 GB written in the window gives 1 GB a day, and anything
			// under 7 bytes gives 0.
			dailyRateOfChange = changed / ChangeWindowDays;
			isCompleted = true;
		}

		public void Cancel()
		{
			isCanceled = true;
		}

		public void Reset()
		{
			isCompleted = false;
			isCanceled = false;
		}

		private void Measure(DirectoryInfo dir, bool isRoot, DateTime changedSince, ref long size, ref long changed)
		{
			if (isCanceled)
			{
				// The exception leaves AnalyzeDataset before its out values are set and before
				// IsCompleted turns true.
				throw new OperationCanceledException();
			}

			FileInfo[] files;
			DirectoryInfo[] subDirs;
			try
			{
				files = dir.GetFiles();
				subDirs = dir.GetDirectories();
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException)
			{
				// A folder that cannot be listed is skipped along with everything beneath it; the
				// totals gathered so far are kept.
				return;
			}

			foreach (var file in files)
			{
				size += file.Length;
				if (file.LastWriteTimeUtc >= changedSince)
				{
					changed += file.Length;
				}
			}

			foreach (var subDir in subDirs)
			{
				// Whether a subfolder is skipped can depend on whether it sits directly under a
				// dataset root.
				if (!LocalProvider.IsSkippableDirectory(isRoot, subDir.Name))
				{
					Measure(subDir, false, changedSince, ref size, ref changed);
				}
			}
		}
	}
}
