using log4net;
using Velvarel.Core.FS;

namespace Velvarel.Control.Client.Pipeline
{
    /// <summary>
    /// A trivial implementation of a file cache.
    /// </summary>
    public class SimpleFileCache : IFileCache
    {
        private static ILog log = LogManager.GetLogger(typeof(SimpleFileCache));

        /// <summary>
        /// Neither directory is created here; the Ensure methods and the stream getters create them
        /// on demand.
        /// </summary>
        public SimpleFileCache(string tempPath, string root)
        {
            TempRoot = tempPath;
            StorageRoot = root;
        }

        /// <summary>
        /// Gets the current temporary directory.
        /// </summary>
        /// <value>The temporary directory.</value>
        public string TempRoot { get; private set; }

        /// <summary>
        /// Gets the current cache root.
        /// </summary>
        /// <value>
        /// The cache root directory.
        /// </value>
        public string StorageRoot { get; private set; }

        /// <summary>
        /// Ensures that the temporary directory exists.
        /// </summary>
        /// <returns></returns>
        public string EnsureTempRoot()
        {
            Velvarel.Core.FS.Directory.CreateDirectory(TempRoot);
            return TempRoot;
        }

        /// <summary>
        /// Ensures that the storage directory exists.
        /// </summary>
        /// <returns></returns>
        public string EnsureStorageRoot()
        {
            Velvarel.Core.FS.Directory.CreateDirectory(StorageRoot);
            return StorageRoot;
        }

        /// <summary>
        /// Gets a full file path for a file that would be stored with this file name.
        /// </summary>
        /// <remarks>No validation is done as to the file's current existence.</remarks>
        /// <param name="nameInStorage">The name in storage.</param>
        /// <returns></returns>
        public string GetPath(string nameInStorage)
        {
            // Resolves to an absolute path but, unlike GetStream, does not create StorageRoot
            // first.
            return Velvarel.Core.FS.Path.GetFullPath(Velvarel.Core.FS.Path.Combine(StorageRoot, nameInStorage));
        }

        /// <summary>
        /// Gets a stream for a file in storage.
        /// </summary>
        /// <param name="nameInStorage">The name in storage.</param>
        /// <param name="mode">The file mode.</param>
        /// <param name="access">The file access.</param>
        /// <returns></returns>
        public System.IO.Stream GetStream(string nameInStorage, FileMode mode, FileAccess access)
        {
            // Creating the storage root before opening means a first write into an empty cache
            // does not fail on a missing directory.
            var filename = Velvarel.Core.FS.Path.Combine(EnsureStorageRoot(), nameInStorage);
            return File.Open(filename, mode, access);
        }

        /// <summary>
        /// Gets a stream for a temporary file in the cache.
        /// </summary>
        /// <remarks>Callers should take care to ensure the temp file is moved to storage via <see cref="ImportFileFromTemp(string, string)"/> before attempting to read its content.</remarks>
        /// <param name="nameInTemp">The name to use within the temporary directory.</param>
        /// <param name="mode">The file mode.</param>
        /// <param name="access">The file access.</param>
        /// <returns></returns>
        public System.IO.Stream GetTempStream(string nameInTemp, FileMode mode, FileAccess access)
        {
            // Same as GetStream: the temp directory is created on demand before the file is
            // opened.
            var filename = Velvarel.Core.FS.Path.Combine(EnsureTempRoot(), nameInTemp);
            return File.Open(filename, mode, access);
        }

        /// <summary>
        /// Moves the file into storage once it has been made ready for access. 
        /// </summary>
        /// <param name="nameInTemp">The name in temporary storage.</param>
        /// <param name="nameInStorage">The name that should be used by the storage system.</param>
        public void ImportFileFromTemp(string nameInTemp, string nameInStorage)
        {
            // Only the destination directory is ensured; the source must already exist under
            // TempRoot, normally written through GetTempStream.
            var source = Velvarel.Core.FS.Path.Combine(TempRoot, nameInTemp);
            var destination = Velvarel.Core.FS.Path.Combine(EnsureStorageRoot(), nameInStorage);
            File.Move(source, destination);
        }

        /// <summary>
        /// Gets whether the requested file exists in storage.
        /// </summary>
        /// <param name="nameInStorage">The name in storage.</param>
        /// <returns>True if the file exists, otherwise false. Will return false if file has not had <see cref="ImportFileFromTemp(string, string)"/> called for it.</returns>
        /// <remarks>This check is not transactional; any use of this method must take into account the likelihood and consequences of, for example, a storage root deleted with an open file or a file deleted by another thread.</remarks>
        public bool HasFile(string nameInStorage)
        {
            return File.Exists(GetPath(nameInStorage));
        }

        /// <summary>
        /// Deletes the specified file from storage.
        /// </summary>
        /// <param name="nameInStorage">The name of the file to delete in storage.</param>
        public void DeleteStoredFile(string nameInStorage)
        {
            Velvarel.Core.FS.FileSystemUtil.SafeDeleteFile(GetPath(nameInStorage), false);
        }

        /// <summary>
        /// Deletes the specified temporary file.
        /// </summary>
        /// <param name="nameInTemp">The name in temporary storage.</param>
        public void DeleteTempFile(string nameInTemp)
        {
            FileSystemUtil.SafeDeleteFile(Velvarel.Core.FS.Path.Combine(TempRoot, nameInTemp), false);
        }

        /// <summary>
        /// Creates a new child cache object relative to the current instance.
        /// </summary>
        /// <param name="relativeName"></param>
        /// <returns></returns>
        public IFileCache CreateChild(string relativeName)
        {
            // The child's temp directory sits under this TempRoot and its storage under the full
            // path of StorageRoot. For example, child "a" of roots T and S gets T/a and the full
            // path of S/a. Neither is created until used.
            return new SimpleFileCache(Velvarel.Core.FS.Path.Combine(TempRoot, relativeName), GetPath(relativeName));
        }

        /// <summary>
        /// Deletes this instance.
        /// </summary>
        public void Delete()
        {
            //We'll try deleting both the temp and the cache
            Velvarel.Core.FS.FileSystemUtil.SafeDeleteDirectory(TempRoot, true, log.IsDebugEnabled);
            // Both trees are removed recursively, so caches made by CreateChild are deleted with
            // their parent. The third argument follows whether debug logging is on.
            Velvarel.Core.FS.FileSystemUtil.SafeDeleteDirectory(StorageRoot, true, log.IsDebugEnabled);
        }
    }
}
