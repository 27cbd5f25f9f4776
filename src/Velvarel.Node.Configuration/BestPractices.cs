/*
 * Checks a set of folder paths against storage rules and reports true when they comply: few enough
 * small files, no network drive, no user profile or system data, cache or temp folder, and no
 * folder nested inside another. Each public check is static and independent; the only shared state
 * is the read-only high-churn table, built once from the current environment. File counting walks
 * folders recursively and passes one counter by reference, so every level can stop as soon as the
 * limit is reached. All three overlap checks reduce to CheckFolderOverlap, which compares paths
 * after giving each a trailing separator.
 */
namespace Velvarel.Node.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Velvarel.Core.FS;
    using Velvarel.Node.Sync;

    using DirectoryInfo = Velvarel.Core.FS.DirectoryInfo;
    using FileInfo = Velvarel.Core.FS.FileInfo;
    using Path = Velvarel.Core.FS.Path;

    internal class BestPractices
    {
        /// <summary>
        /// Pairs a folder with its matching rule: MustEqual true means a path matches only when it
        /// is that folder exactly; false means any path starting with the folder matches.
        /// </summary>
        private class HighChurnFolderTuple
        {
            public string Path { get; set; }

            public bool MustEqual { get; set; }
        }

        /// <summary>
        /// 1 MiB; only files strictly smaller than this count toward the file limit.
        /// </summary>
        private const long FileSizeThresholdDefault = 1048576L;

        /// <summary>
        /// Reaching this many small files, counted over all paths together, makes the set
        /// non-compliant.
        /// </summary>
        private const int FileCountThresholdDefault = 300000;

        /// <summary>
        /// Evaluated once when the type is initialized, so later changes to the environment are not
        /// seen. An entry whose folder or variable cannot be resolved holds null or empty and is
        /// skipped by the check. The profile entry is compared only for equality, so folders
        /// beneath the profile pass unless another entry covers them.
        /// </summary>
        private static HighChurnFolderTuple[] highChurnFolders =
           {
                new HighChurnFolderTuple() {
                    Path = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache),
                    MustEqual = false
                },
                new HighChurnFolderTuple() {
                    Path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    MustEqual = false
                },
                new HighChurnFolderTuple() {
                    Path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    MustEqual = false
                },
                new HighChurnFolderTuple() {
                    Path = Environment.GetEnvironmentVariable("temp"),
                    MustEqual = false
                },
                new HighChurnFolderTuple() {
                    Path = Environment.GetEnvironmentVariable("userprofile"),
                    MustEqual = true
                }
            };

        public static bool IsFileThresholdCompliant(IEnumerable<string> paths)
        {
            return IsFileThresholdCompliant(paths, FileCountThresholdDefault, FileSizeThresholdDefault);
        }

        public static bool IsFileThresholdCompliant(IEnumerable<string> paths, int fileCountThreshold, long fileSizeThreshold)
        {
            // The counter is shared across paths, so the limit applies to the total. Example: two
            // folders with 200,000 small files each: after the first the count is 200,000, and the
            // second scan stops when it reaches 300,000, giving false.
            int numFilesBelowThreshold = 0;
            foreach (var path in paths)
            {
                var dir = new DirectoryInfo(path);
                CountFilesUnderThreshold(dir, true, fileCountThreshold, fileSizeThreshold, ref numFilesBelowThreshold);
                // Checking after each path avoids scanning the remaining paths once the limit is
                // hit. This also keeps the count below the threshold on entry to each scan, which
                // the equality test inside CountFilesUnderThreshold relies on.
                if (numFilesBelowThreshold >= fileCountThreshold)
                {
                    return false;
                }
            }
            // An empty path list passes.
            return true;
        }

        public static bool IsMappedDriveCompliant(IEnumerable<string> paths)
        {
            DriveInfo[] drives;
            // If the drives cannot be listed, the check is treated as passing rather than failing.
            try
            {
                drives = DriveInfo.GetDrives();
            }
            catch (IOException)
            {
                return true;
            }

            foreach (var path in paths)
            {
                // The root is compared case-insensitively with each drive name. A path whose root
                // matches no drive passes this check.
                string root = Path.GetPathRoot(path);
                foreach (var d in drives)
                {
                    if (root.Equals(d.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        // Reading DriveType can throw for an inaccessible drive; such a drive ends
                        // the search for this path and counts as compliant.
                        try
                        {
                            if (d.DriveType == DriveType.Network)
                            {
                                // A single path on a network drive fails the whole set.
                                return false;
                            }
                            else
                            {
                                //we have found the drive, no problems
                                break;
                            }
                        }
                        catch (IOException)
                        {
                            //the drive is inaccessible, move on
                            break;
                        }
                    }
                }
            }
            return true;
        }

        public static bool IsHighChurnFolderCompliant(IEnumerable<string> paths, out ICollection<string> nonCompliantPaths)
        {
            // Always assigned, so callers get an empty collection when every path passes.
            nonCompliantPaths = new List<string>();

            foreach (var path in paths)
            {
                foreach (HighChurnFolderTuple tuple in highChurnFolders)
                {
                    // Skipping unresolved entries matters: an empty prefix would match every path,
                    // and a null one would throw.
                    if (!string.IsNullOrEmpty(tuple.Path))
                    {
                        if (tuple.MustEqual)
                        {
                            if (tuple.Path.Equals(path, StringComparison.OrdinalIgnoreCase))
                            {
                                // The table folder is recorded, not the offending path. The same
                                // folder can be added more than once when several paths match it.
                                nonCompliantPaths.Add(tuple.Path);
                            }
                        }
                        else if (path.StartsWith(tuple.Path, StringComparison.OrdinalIgnoreCase))
                        {
                            nonCompliantPaths.Add(tuple.Path);
                        }
                    }
                }
            }

            // if we found non-compliant paths, return false
            return nonCompliantPaths.Count == 0;
        }

        /// <summary>
        /// Each path is tested against all the others. Example: for ["C:\A", "C:\A\B"], testing
        /// "C:\A\B" against ["C:\A"] finds "C:\A\B\" starting with "C:\A\", so the result is false.
        /// syncPaths is enumerated again on every pass.
        /// </summary>
        public static bool IsSyncFolderOverlapCompliant(IEnumerable<string> syncPaths)
        {
            foreach (string syncPath in syncPaths)
            {
                var otherPaths = new List<string>();
                otherPaths.AddRange(syncPaths);
                // Remove drops only the first equal entry, using case-sensitive string equality. A
                // path listed twice therefore still meets its copy and fails.
                otherPaths.Remove(syncPath);

                bool result = CheckFolderOverlap(otherPaths, syncPath);

                if (!result)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fails when the contribution path equals or lies under a sync path. A sync path inside
        /// the contribution path is not detected, because only this one direction is compared.
        /// </summary>
        public static bool IsSyncAndContributionOverlapCompliant(IEnumerable<string> syncPaths, string contributionPath)
        {
            return CheckFolderOverlap(syncPaths, contributionPath);
        }

        public static bool IsSyncFolderGlobalCacheOverlapCompliant(IEnumerable<string> syncPaths, string globalCachePath)
        {
            return CheckFolderOverlap(syncPaths, globalCachePath);
        }

        /// <summary>
        /// The trailing separator stops false prefix matches. Example: "C:\Data" becomes
        /// "C:\Data\", which is not a prefix of "C:\DataOld\". The path must be non-empty, since
        /// its last character is read.
        /// </summary>
        private static string NormalizePath(string path)
        {
            return path[path.Length - 1] == Path.DirectorySeparatorChar ? path : path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Depth first: it counts this folder's small files, then recurses into the subfolders that
        /// are not skipped. It stops once the shared counter reaches the threshold.
        /// </summary>
        private static void CountFilesUnderThreshold(DirectoryInfo dir, bool isRoot, int fileCountThreshold, long fileSizeThreshold, ref int numFilesBelowThreshold)
        {
            FileInfo[] files = null;
            try
            {
                files = dir.GetFiles();
            }
            catch (DirectoryNotFoundException)
            {
                return;
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (System.Security.SecurityException)
            {
            }
            catch (IOException)
            {
            }

            if (files != null)
            {
                foreach (FileInfo file in files)
                {
                    try
                    {
                        // Reading Length can throw an IOException, for example when a file
                        // disappears; such a file is simply not counted.
                        if (file.Length < fileSizeThreshold)
                        {
                            ++numFilesBelowThreshold;
                            // Equality is enough here: the counter enters below the threshold and
                            // rises by one at a time.
                            if (numFilesBelowThreshold == fileCountThreshold)
                            {
                                return;
                            }
                        }
                    }
                    catch (IOException)
                    {
                        // ignore any IO errors
                    }
                }
            }

            {
                DirectoryInfo[] subDirs = null;
                try
                {
                    subDirs = dir.GetDirectories();
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (System.Security.SecurityException)
                {
                }
                catch (IOException)
                {
                }

                if (subDirs != null)
                {
                    foreach (DirectoryInfo folder in subDirs)
                    {
                        // Only the top folder of each scan passes isRoot as true, so the skip rule
                        // can treat root-level folders differently.
                        if (!LocalProvider.IsSkippableDirectory(isRoot, folder.Name))
                        {
                            CountFilesUnderThreshold(folder, false, fileCountThreshold, fileSizeThreshold, ref numFilesBelowThreshold);
                            // Stops visiting sibling folders once a deeper call has reached the
                            // limit.
                            if (numFilesBelowThreshold >= fileCountThreshold)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }

        private static bool CheckFolderOverlap(IEnumerable<string> allPaths, string pathToCheck)
        {
            // Example: pathToCheck "D:\Sync\Sub" with allPaths ["d:\sync"] gives "D:\Sync\Sub\"
            // starting with "d:\sync\" ignoring case, so the result is false. Equal paths also
            // fail.
            string currentSyncPath = NormalizePath(pathToCheck);

            foreach (string otherPath in allPaths)
            {
                string normalizedPath = NormalizePath(otherPath);

                if (currentSyncPath.StartsWith(normalizedPath, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
