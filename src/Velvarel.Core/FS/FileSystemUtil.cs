using System;
using System.IO;
using System.IO.Compression;
using log4net;

namespace Velvarel.Core.FS
{
    /// <summary>
    /// File and directory operations that log their failures and, where asked, return false instead of throwing.
    /// </summary>
    public static class FileSystemUtil
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FileSystemUtil));

        /// <summary>
        /// Creates (or empties) the file at <paramref name="path"/>.
        /// </summary>
        public static void CreateEmptyFile(string path)
        {
            // Dispose closes the handle at once, so the new file is not left open.
            File.Open(path, FileMode.Create, FileAccess.Write).Dispose();
        }

        /// <summary>
        /// Creates the directory, hidden, if it does not exist yet.
        /// </summary>
        public static void EnsureHiddenDirectory(string path)
        {
            var directory = Directory.CreateDirectory(path);
            // Directory.CreateDirectory also returns an existing directory. The attribute is
            // written only when it is missing.
            if ((directory.Attributes & FileAttributes.Hidden) == 0)
            {
                directory.Attributes |= FileAttributes.Hidden;
            }
        }

        /// <summary>
        /// Creates the directory and any missing parents, and an existing directory counts as
        /// success. With throwOnError false, IO and access errors are logged and return false. Any
        /// other exception, such as one for a malformed path, is still thrown.
        /// </summary>
        public static bool SafeCreateDirectory(string path, bool throwOnError = true)
        {
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception ex) when (!throwOnError && IsFileSystemError(ex))
            {
                Log.WarnFormat("Could not create directory '{0}': {1}", path, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes the file; returns whether it was there and got deleted.
        /// </summary>
        public static bool SafeDeleteFile(string path, bool throwOnError = true)
        {
            try
            {
                // A missing file returns false without a log entry, unlike a failed delete.
                if (!File.Exists(path))
                {
                    return false;
                }

                // The file can vanish between the check and this call. File.Delete does not throw
                // for a missing file, so the result is then still true.
                File.Delete(path);
                return true;
            }
            catch (Exception ex) when (!throwOnError && IsFileSystemError(ex))
            {
                Log.WarnFormat("Could not delete file '{0}': {1}", path, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// File.Move throws an IOException when the destination exists. With throwOnError false,
        /// that case is logged and returns false.
        /// </summary>
        public static bool SafeMoveFile(string sourceFileName, string destFileName, bool throwOnError = true)
        {
            try
            {
                File.Move(sourceFileName, destFileName);
                return true;
            }
            catch (Exception ex) when (!throwOnError && IsFileSystemError(ex))
            {
                Log.WarnFormat("Could not move file '{0}' to '{1}': {2}", sourceFileName, destFileName, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes the directory if it exists; with <paramref name="bestEffort"/> a failure is logged instead of thrown.
        /// </summary>
        public static bool SafeDeleteDirectory(string path, bool recursive, bool bestEffort)
        {
            // Here bestEffort true is the non-throwing mode, the reverse of throwOnError in the
            // other methods.
            try
            {
                if (!Directory.Exists(path))
                {
                    return false;
                }

                // Without recursive, a directory that is not empty throws an IOException.
                Directory.Delete(path, recursive);
                return true;
            }
            catch (Exception ex) when (bestEffort && IsFileSystemError(ex))
            {
                Log.WarnFormat("Could not delete directory '{0}': {1}", path, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gzips the source file into the destination file and deletes the source; a failure is logged.
        /// </summary>
        public static bool SafeCompressFile(string sourceFileName, string destFileName)
        {
            // This method has no throwing mode: IO and access errors are always logged and return
            // false.
            try
            {
                // The using blocks dispose both streams before the delete. That writes the gzip
                // trailer and releases the source.
                using (var source = File.OpenRead(sourceFileName))
                using (var destination = new GZipStream(File.Open(destFileName, FileMode.Create, FileAccess.Write), CompressionMode.Compress))
                {
                    source.CopyTo(destination);
                }

                // Reached only after a complete copy. An earlier failure leaves the source in
                // place, and possibly a partial destination.
                File.Delete(sourceFileName);
                return true;
            }
            catch (Exception ex) when (IsFileSystemError(ex))
            {
                Log.WarnFormat("Could not compress file '{0}' to '{1}': {2}", sourceFileName, destFileName, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Only these two exception types are caught by the filters above. Every other exception
        /// passes through.
        /// </summary>
        private static bool IsFileSystemError(Exception ex)
        {
            return ex is IOException || ex is UnauthorizedAccessException;
        }
    }
}
