/*
 * Implements IBestPracticesService with no state of its own, forwarding each call unchanged to the
 * static checks in BestPractices. Callers can depend on the interface while the folder, drive and
 * overlap checks stay in one static class. Each method returns exactly what the matching static
 * check returns, including its early exits and the out collection of offending folders.
 */
namespace Velvarel.Node.Configuration
{
    using System.Collections.Generic;

    public class BestPracticesService : IBestPracticesService
    {
        /// <summary>
        /// Uses the default limits: failing once 300,000 files under 1 MiB are found across all
        /// paths.
        /// </summary>
        public bool IsFileThresholdCompliant(IEnumerable<string> paths)
        {
            return BestPractices.IsFileThresholdCompliant(paths);
        }

        public bool IsFileThresholdCompliant(IEnumerable<string> paths, int fileCountThreshold, long fileSizeThreshold)
        {
            return BestPractices.IsFileThresholdCompliant(paths, fileCountThreshold, fileSizeThreshold);
        }

        public bool IsMappedDriveCompliant(IEnumerable<string> paths)
        {
            return BestPractices.IsMappedDriveCompliant(paths);
        }

        /// <summary>
        /// The out collection is always assigned, and it is empty when the result is true.
        /// </summary>
        public bool IsHighChurnFolderCompliant(IEnumerable<string> paths, out ICollection<string> nonCompliantPaths)
        {
            return BestPractices.IsHighChurnFolderCompliant(paths, out nonCompliantPaths);
        }

        public bool IsSyncFolderOverlapCompliant(IEnumerable<string> syncPaths)
        {
            return BestPractices.IsSyncFolderOverlapCompliant(syncPaths);
        }

        public bool IsSyncAndContributionOverlapCompliant(IEnumerable<string> syncPaths, string contributionPath)
        {
            return BestPractices.IsSyncAndContributionOverlapCompliant(syncPaths, contributionPath);
        }

        public bool IsSyncFolderGlobalCacheOverlapCompliant(IEnumerable<string> syncPaths, string globalCachePath)
        {
            return BestPractices.IsSyncFolderGlobalCacheOverlapCompliant(syncPaths, globalCachePath);
        }
    }
}
