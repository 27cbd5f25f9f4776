using Alphaleonis.Win32.Filesystem;
using log4net;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System;
using System.Collections.Generic;

namespace Velvarel.Core.FS
{
    /// <summary>
    /// Directory operations that use the Alphaleonis filesystem library on Windows, with long path
    /// handling. On Mono they go straight to System.IO.
    /// </summary>
    public static class Directory
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Directory));

        public static DirectoryInfo CreateDirectory(string path, DirectorySecurity directorySecurity = null)
        {
            // On Mono the path goes to System.IO unchanged, with none of the checks or long path
            // handling below.
            if (MonoUtil.IsRunningOnMono)
            {
                var result = System.IO.Directory.CreateDirectory(path, directorySecurity);
                return new DirectoryInfo(result);
            }

            PathUtil.CheckPathArgument(path, "path", false);

            // A relative path is made absolute against the current directory, so
            // SetCurrentDirectory changes where it lands.
            var longPath = PathUtil.GetLongPathIfNeeded(path);
            if (!Alphaleonis.Win32.Filesystem.Path.IsPathRooted(longPath))
            {
                longPath = Alphaleonis.Win32.Filesystem.Path.Combine(Alphaleonis.Win32.Filesystem.Directory.GetCurrentDirectory(), longPath);
            }

            // Each directory level that GetDirectoryFullPaths lists is created by its own call.
            foreach (var directoryPath in PathUtil.GetDirectoryFullPaths(longPath))
            {
                try
                {
#pragma warning disable 618
                    Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(directoryPath, directorySecurity);
#pragma warning restore 618
                }
                catch (AlreadyExistsException)
                {
                    // The library's exception becomes IOException, so callers see System.IO
                    // exception types on both platforms.
                    throw new IOException(string.Format("Path already exists: '{0}'", directoryPath));
                }
            }

            // Returns the absolute long form of the path, not the path as given.
            return new DirectoryInfo(longPath);
        }

        public static bool Exists(string path)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                return System.IO.Directory.Exists(path);
            }

            return Alphaleonis.Win32.Filesystem.Directory.Exists(PathUtil.GetLongPathIfNeeded(path));
        }

        public static void Delete(string path, bool recursive = false)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                System.IO.Directory.Delete(path, recursive);
            }
            else
            {
                PathUtil.CheckPathArgument(path, "path", false);

                // Library exceptions are mapped to System.IO ones. A non-empty directory or an
                // unsupported path becomes IOException, and a missing path becomes
                // DirectoryNotFoundException.
                try
                {
                    Alphaleonis.Win32.Filesystem.Directory.Delete(PathUtil.GetLongPath(path), recursive);
                }
                catch (DirectoryNotEmptyException e)
                {
                    Log.ErrorFormat("Deletion of path '{0}' failed, {1}", path, e);
                    throw new IOException(e.Message);
                }
                catch (System.IO.FileNotFoundException e)
                {
                    throw new System.IO.DirectoryNotFoundException(e.Message);
                }
                catch (NotSupportedException e)
                {
                    Log.ErrorFormat("Deletion of path '{0}' failed, {1}", path, e);
                    throw new IOException(e.Message);
                }
            }
        }


        public static void Move(string sourceDirName, string destDirName)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                System.IO.Directory.Move(sourceDirName, destDirName);
            }
            else
            {
                PathUtil.CheckPathArgument(sourceDirName, "sourceDirName", true);
                PathUtil.CheckPathArgument(destDirName, "destDirName", true);

                // Compares the strings as given, before any long path conversion.
                if (sourceDirName == destDirName)
                {
                    throw new IOException("Source and destination path must be different.");
                }

                // As in Delete, library exceptions become IOException or
                // DirectoryNotFoundException, so callers catch the same types as with System.IO.
                try
                {
                    Alphaleonis.Win32.Filesystem.Directory.Move(PathUtil.GetLongPathIfNeeded(sourceDirName), PathUtil.GetLongPathIfNeeded(destDirName));
                }
                catch (AlreadyExistsException e)
                {
                    throw new IOException(e.Message);
                }
                catch (FileLoadException e)
                {
                    Log.ErrorFormat("Moving of '{0}' to '{1}' failed, {2}", sourceDirName, destDirName, e);
                    throw new IOException(e.Message);
                }
                catch (System.IO.FileNotFoundException e)
                {
                    throw new System.IO.DirectoryNotFoundException(e.Message);
                }
            }
        }

        public static string GetCurrentDirectory()
        {
            if (MonoUtil.IsRunningOnMono)
            {
                return System.IO.Directory.GetCurrentDirectory();
            }

            return Alphaleonis.Win32.Filesystem.Directory.GetCurrentDirectory();
        }

        public static void SetCurrentDirectory(string path)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                System.IO.Directory.SetCurrentDirectory(path);
            }
            else
            {
                PathUtil.CheckPathArgument(path, "path", false);

                // Changes the current directory for the whole process. CreateDirectory resolves
                // relative paths against it.
                Alphaleonis.Win32.Filesystem.Directory.SetCurrentDirectory(PathUtil.GetLongPathIfNeeded(path));
            }
        }

        public static DirectoryInfo GetParent(string path)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                var result = System.IO.Directory.GetParent(path);
                // Null when the path has no parent. Otherwise the result is wrapped in
                // DirectoryInfo.
                return ((result != null) ? new DirectoryInfo(result) : null);
            }
            var parent = Alphaleonis.Win32.Filesystem.Directory.GetParent(PathUtil.GetLongPathIfNeeded(path));
            return ((parent != null) ? new DirectoryInfo(parent) : null);
        }

        public static string GetDirectoryRoot(string path)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                return System.IO.Directory.GetDirectoryRoot(path);
            }

            return Alphaleonis.Win32.Filesystem.Directory.GetDirectoryRoot(PathUtil.GetLongPathIfNeeded(path));
        }

        public static IEnumerable<string> EnumerateDirectories(string path, string searchPattern = "*", System.IO.SearchOption searchOption = System.IO.SearchOption.TopDirectoryOnly)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                // On Mono the whole listing is read into an array before the first item is
                // returned, instead of being enumerated lazily.
                return System.IO.Directory.GetDirectories(path, searchPattern, searchOption);
            }

            // ContinueOnException skips entries that cannot be read instead of ending the
            // enumeration. Recursive is added only for AllDirectories.
            var options = DirectoryEnumerationOptions.Folders | DirectoryEnumerationOptions.ContinueOnException | (searchOption == System.IO.SearchOption.AllDirectories ? DirectoryEnumerationOptions.Recursive : DirectoryEnumerationOptions.None);
            return Alphaleonis.Win32.Filesystem.Directory.EnumerateDirectories(
                PathUtil.GetLongPathIfNeeded(path), searchPattern, options);
        }

        public static string[] GetDirectories(string path, string searchPattern = "*", System.IO.SearchOption searchOption = System.IO.SearchOption.TopDirectoryOnly)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                return System.IO.Directory.GetDirectories(path, searchPattern, searchOption);
            }

            return Alphaleonis.Win32.Filesystem.Directory.GetDirectories(PathUtil.GetLongPathIfNeeded(path), searchPattern, searchOption);
        }

        public static IEnumerable<string> EnumerateFiles(string path, string searchPattern = "*", System.IO.SearchOption searchOption = System.IO.SearchOption.TopDirectoryOnly)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                return System.IO.Directory.GetFiles(path, searchPattern, searchOption);
            }

            // As with directories, unreadable entries are skipped, and recursion follows
            // searchOption.
            var options = DirectoryEnumerationOptions.Files | DirectoryEnumerationOptions.ContinueOnException | (searchOption == System.IO.SearchOption.AllDirectories ? DirectoryEnumerationOptions.Recursive : DirectoryEnumerationOptions.None);
            return Alphaleonis.Win32.Filesystem.Directory.EnumerateFiles(
                PathUtil.GetLongPathIfNeeded(path), searchPattern, options);
        }

        public static string[] GetFiles(string path, string searchPattern = "*", System.IO.SearchOption searchOption = System.IO.SearchOption.TopDirectoryOnly)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                return System.IO.Directory.GetFiles(path, searchPattern, searchOption);
            }

            return Alphaleonis.Win32.Filesystem.Directory.GetFiles(PathUtil.GetLongPathIfNeeded(path), searchPattern, searchOption);
        }

        public static DateTime GetCreationTime(string path)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                return System.IO.Directory.GetCreationTime(path);
            }

            PathUtil.CheckPathArgument(path, "path", false);
            try
            {
                return Alphaleonis.Win32.Filesystem.Directory.GetCreationTime(PathUtil.GetLongPathIfNeeded(path));
            }
            catch (System.IO.FileNotFoundException)
            {
                // A missing directory yields file time zero instead of an exception. The
                // local-time getters use FromFileTime(0), and the UTC getters use
                // FromFileTimeUtc(0).
                return DateTime.FromFileTime(0);
            }
        }

        public static void SetCreationTime(string path, DateTime creationTime)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                System.IO.Directory.SetCreationTime(path, creationTime);
            }
            else
            {
                PathUtil.CheckPathArgument(path, "path", false);

                // The time is set through a DirectoryInfo for the long path, and the other setters
                // follow the same pattern.
                var directoryInfo = new Alphaleonis.Win32.Filesystem.DirectoryInfo(PathUtil.GetLongPathIfNeeded(path));
                directoryInfo.CreationTime = creationTime;
            }
        }

        public static DateTime GetCreationTimeUtc(string path)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                return System.IO.Directory.GetCreationTimeUtc(path);
            }

            PathUtil.CheckPathArgument(path, "path", false);
            try
            {
                return Alphaleonis.Win32.Filesystem.Directory.GetCreationTimeUtc(PathUtil.GetLongPathIfNeeded(path));
            }
            catch (System.IO.FileNotFoundException)
            {
                // The UTC form of file time zero, so the value is not shifted by the local time
                // zone.
                return DateTime.FromFileTimeUtc(0);
            }
        }

        public static void SetCreationTimeUtc(string path, DateTime creationTime)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                System.IO.Directory.SetCreationTimeUtc(path, creationTime);
            }
            else
            {
                PathUtil.CheckPathArgument(path, "path", false);

                var directoryInfo = new Alphaleonis.Win32.Filesystem.DirectoryInfo(PathUtil.GetLongPathIfNeeded(path));
                directoryInfo.CreationTimeUtc = creationTime;
            }
        }

        public static DateTime GetLastAccessTime(string path)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                return System.IO.Directory.GetLastAccessTime(path);
            }

            PathUtil.CheckPathArgument(path, "path", false);
            try
            {
                return Alphaleonis.Win32.Filesystem.Directory.GetLastAccessTime(PathUtil.GetLongPathIfNeeded(path));
            }
            catch (System.IO.FileNotFoundException)
            {
                return DateTime.FromFileTime(0);
            }
        }

        public static void SetLastAccessTime(string path, DateTime lastAccessTime)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                System.IO.Directory.SetLastAccessTime(path, lastAccessTime);
            }
            else
            {
                PathUtil.CheckPathArgument(path, "path", false);

                var directoryInfo = new Alphaleonis.Win32.Filesystem.DirectoryInfo(PathUtil.GetLongPathIfNeeded(path));
                directoryInfo.LastAccessTime = lastAccessTime;
            }
        }

        public static DateTime GetLastAccessTimeUtc(string path)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                return System.IO.Directory.GetLastAccessTimeUtc(path);
            }

            PathUtil.CheckPathArgument(path, "path", false);
            try
            {
                return Alphaleonis.Win32.Filesystem.Directory.GetLastAccessTimeUtc(PathUtil.GetLongPathIfNeeded(path));
            }
            catch (System.IO.FileNotFoundException)
            {
                return DateTime.FromFileTimeUtc(0);
            }
        }

        public static void SetLastAccessTimeUtc(string path, DateTime lastAccessTime)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                System.IO.Directory.SetLastAccessTimeUtc(path, lastAccessTime);
            }
            else
            {
                PathUtil.CheckPathArgument(path, "path", false);

                var directoryInfo = new Alphaleonis.Win32.Filesystem.DirectoryInfo(PathUtil.GetLongPathIfNeeded(path));
                directoryInfo.LastAccessTimeUtc = lastAccessTime;
            }
        }

        public static DateTime GetLastWriteTime(string path)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                return System.IO.Directory.GetLastWriteTime(path);
            }

            PathUtil.CheckPathArgument(path, "path", false);
            try
            {
                return Alphaleonis.Win32.Filesystem.Directory.GetLastWriteTime(PathUtil.GetLongPathIfNeeded(path));
            }
            catch (System.IO.FileNotFoundException)
            {
                return DateTime.FromFileTime(0);
            }
        }

        public static void SetLastWriteTime(string path, DateTime lastWriteTime)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                System.IO.Directory.SetLastWriteTime(path, lastWriteTime);
            }
            else
            {
                PathUtil.CheckPathArgument(path, "path", false);

                var directoryInfo = new Alphaleonis.Win32.Filesystem.DirectoryInfo(PathUtil.GetLongPathIfNeeded(path));
                directoryInfo.LastWriteTime = lastWriteTime;
            }
        }

        public static DateTime GetLastWriteTimeUtc(string path)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                return System.IO.Directory.GetLastWriteTimeUtc(path);
            }

            PathUtil.CheckPathArgument(path, "path", false);
            try
            {
                return Alphaleonis.Win32.Filesystem.Directory.GetLastWriteTimeUtc(PathUtil.GetLongPathIfNeeded(path));
            }
            catch (System.IO.FileNotFoundException)
            {
                return DateTime.FromFileTimeUtc(0);
            }
        }

        public static void SetLastWriteTimeUtc(string path, DateTime lastWriteTime)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                System.IO.Directory.SetLastWriteTimeUtc(path, lastWriteTime);
            }
            else
            {
                PathUtil.CheckPathArgument(path, "path", false);

                var directoryInfo = new Alphaleonis.Win32.Filesystem.DirectoryInfo(PathUtil.GetLongPathIfNeeded(path));
                directoryInfo.LastWriteTimeUtc = lastWriteTime;
            }
        }
    }
}
