/*
 * Declares boolean checks on sets of folder paths: file count and size thresholds (default or
 * given), mapped drives, high-churn folders (failing paths come back through an out collection),
 * overlaps among sync folders, and overlaps with a contribution or global cache path.
 */
using System.Collections.Generic;

namespace Velvarel.Node.Configuration
{
    public interface IBestPracticesService
    {
        bool IsFileThresholdCompliant(IEnumerable<string> paths);
        bool IsFileThresholdCompliant(IEnumerable<string> paths, int fileCountThreshold, long fileSizeThreshold);
        bool IsMappedDriveCompliant(IEnumerable<string> paths);
        bool IsHighChurnFolderCompliant(IEnumerable<string> paths, out ICollection<string> nonCompliantPaths);
        bool IsSyncFolderOverlapCompliant(IEnumerable<string> syncPaths);
        bool IsSyncAndContributionOverlapCompliant(IEnumerable<string> syncPaths, string contributionPath);
        bool IsSyncFolderGlobalCacheOverlapCompliant(IEnumerable<string> syncPaths, string globalCachePath);
    }
}
