using System;
using System.Collections.Generic;

namespace Velvarel.Core.FS
{
    /// <summary>
    /// Argument checks and long path (<c>\\?\</c>) conversions for the Windows branches of the FS classes.
    /// </summary>
    public static class PathUtil
    {
        // Directories must stay below MAX_PATH (260) minus room for an 8.3 file name.
        private const int MaxRegularPathLength = 248;

        /// <summary>
        /// Throws as System.IO does for a null or empty path; <paramref name="isFileName"/> picks the file name message of Copy and Move.
        /// </summary>
        public static void CheckPathArgument(string path, string paramName, bool isFileName)
        {
            if (path == null)
            {
                throw new ArgumentNullException(paramName);
            }

            // A whitespace-only path such as "  " counts as empty and throws ArgumentException.
            if (path.Trim().Length == 0)
            {
                throw new ArgumentException(isFileName ? "Empty file name is not legal." : "The path is not of a legal form.", paramName);
            }
        }

        public static bool IsLongPath(string path)
        {
            return Alphaleonis.Win32.Filesystem.Path.IsLongPath(path);
        }

        public static string GetLongPath(string path)
        {
            return Alphaleonis.Win32.Filesystem.Path.GetLongPath(path);
        }

        public static string GetLongPathIfNeeded(string path)
        {
            // Null, paths under 248 characters and paths already in \\?\ form come back unchanged.
            // A 300 character path gets the long path prefix.
            if (path == null || path.Length < MaxRegularPathLength || IsLongPath(path))
            {
                return path;
            }

            return GetLongPath(path);
        }

        public static string GetRegularPathIfNeeded(string path)
        {
            // Reverses GetLongPath. A path without the prefix passes through.
            return IsLongPath(path) ? Alphaleonis.Win32.Filesystem.Path.GetRegularPath(path) : path;
        }

        /// <summary>
        /// Removes trailing separators, leaving a root such as <c>C:\</c> or <c>/</c> whole.
        /// </summary>
        public static string TrimTrailingPathSeparator(string path)
        {
            var trimmed = path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            // "/" trims to empty and "C:\" trims to "C:", which is relative to the drive's current
            // directory. In both cases the original path is kept.
            if (trimmed.Length == 0 || trimmed[trimmed.Length - 1] == System.IO.Path.VolumeSeparatorChar)
            {
                return path;
            }

            return trimmed;
        }

        /// <summary>
        /// The paths of each directory from below the root down to <paramref name="path"/>, outermost first.
        /// </summary>
        public static IEnumerable<string> GetDirectoryFullPaths(string path)
        {
            var paths = new Stack<string>();
            // Trimming first stops "a\b\" from yielding both "a\b\" and "a\b", because
            // GetDirectoryName("a\b\") is "a\b".
            var current = TrimTrailingPathSeparator(path);
            // The loop ends at the root, whose directory name is null, so the root itself is never
            // returned. For example, C:\a\b yields C:\a, then C:\a\b.
            while (Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(current) != null)
            {
                paths.Push(current);
                current = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(current);
            }

            // A Stack enumerates the last pushed item first, which gives the outermost-first
            // order.
            return paths;
        }
    }
}
