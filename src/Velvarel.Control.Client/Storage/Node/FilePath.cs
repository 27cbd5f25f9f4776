/*
 * Converts between local relative paths and the '/'-separated form, and derives depth, parent
 * folder, ancestor folders, a conflict copy name and a SHA-1 hash from the latter. The validators
 * only report whether a name or local path would be accepted. The root name check tests
 * characters, while the local checks construct FileInfo or DirectoryInfo and hand back any
 * exception instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Velvarel.Core;

namespace Velvarel.Storage.Node
{
    /// <summary>
    /// Relative paths inside a cloud folder: '/'-separated, no leading separator.
    /// </summary>
    public static class FilePath
    {
        public const char Separator = '/';

        public static string FromLocalPath(string localRelativePath)
        {
            // On Windows, "docs\a.txt\" becomes "docs/a.txt".
            return localRelativePath.Replace(Path.DirectorySeparatorChar, Separator).Trim(Separator);
        }

        public static string ToLocalPath(this string relativePath)
        {
            return relativePath.Trim(Separator).Replace(Separator, Path.DirectorySeparatorChar);
        }

        public static ushort GetDepth(this string relativePath)
        {
            // "a/b/c" gives 3, and an empty path gives 1 because splitting "" yields one empty
            // element.
            return (ushort)relativePath.Trim(Separator).Split(Separator).Length;
        }

        /// <summary>The folder holding the item; empty at the root.</summary>
        public static string GetDirectory(string relativePath)
        {
            var trimmed = relativePath.Trim(Separator);
            var index = trimmed.LastIndexOf(Separator);
            // "a/b/c.txt" gives "a/b", while "c.txt" gives an empty string.
            return index < 0 ? string.Empty : trimmed.Substring(0, index);
        }

        /// <summary>The folders on the way to the path, outermost first.</summary>
        public static IEnumerable<string> GetSubFolders(string relativePath, bool includeSelf)
        {
            var names = relativePath.Trim(Separator).Split(Separator);
            var count = includeSelf ? names.Length : names.Length - 1;
            // For "a/b/c" this yields "a" and "a/b", plus "a/b/c" when includeSelf is true; an
            // empty path yields "" only when includeSelf is true.
            for (int i = 1; i <= count; i++)
                yield return string.Join(Separator.ToString(), names, 0, i);
        }

        public static string GetConflictingLocalPath(string relativePath, string replicaName)
        {
            var directory = GetDirectory(relativePath);
            var name = relativePath.Substring(relativePath.LastIndexOf(Separator) + 1);
            var extension = Path.GetExtension(name);
            // For "a/report.txt" and replica "pc" the result is "a/report (pc conflict).txt".
            name = string.Format("{0} ({1} conflict){2}", Path.GetFileNameWithoutExtension(name), replicaName, extension);
            return directory.Length == 0 ? name : directory + Separator + name;
        }

        public static byte[] GetPathHash(string relativePath)
        {
            // Hashes the exact text, so "a/b" and "a/b/" give different hashes.
            return CryptoUtil.GetChecksumSHA1(Util.StringBytes(relativePath));
        }

        public static bool ValidateRootFolderName(string name)
        {
            // Rejects blank names, "." and "..", invalid file name characters and either slash.
            return !string.IsNullOrEmpty(name) && name.Trim().Length > 0 && name != "." && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name.IndexOfAny(new[] { '/', '\\' }) < 0;
        }

        public static bool ValidateLocalFile(string localPath, out Exception exception)
        {
            return Validate(() => new FileInfo(localPath), out exception);
        }

        public static bool ValidateLocalDirectory(string localPath, out Exception exception)
        {
            return Validate(() => new DirectoryInfo(localPath), out exception);
        }

        /// <summary>
        /// Only the constructor runs, so the file or directory need not exist; a rejected path,
        /// such as one with invalid characters, returns false along with its exception.
        /// </summary>
        private static bool Validate(Func<FileSystemInfo> create, out Exception exception)
        {
            exception = null;
            try
            {
                create();
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            return exception == null;
        }
    }
}
