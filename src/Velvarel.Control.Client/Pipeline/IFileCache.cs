using System.IO;
using Velvarel.Core.FS;
using FileMode = Velvarel.Core.FS.FileMode;
using FileAccess = Velvarel.Core.FS.FileAccess;

namespace Velvarel.Control.Client.Pipeline
{
    /// <summary>
    /// Encapsulates the complexity of dealing with a path that could be 255+ characters long
    /// </summary>
    public interface IFileCache
    {
        /// <summary>
        /// Returns the root path of all temp files
        /// </summary>
        string TempRoot { get; }

        /// <summary>
        /// Returns the root path of all files meant to persist / be considered part of the cache
        /// </summary>
        string StorageRoot { get; }

        /// <summary>
        /// Returns TempRoot after ensuring that it exists.
        /// </summary>
        string EnsureTempRoot();

        /// <summary>
        /// Returns StorageRoot after ensuring that it exists.
        /// </summary>
        string EnsureStorageRoot();

        /// <summary>
        /// Builds a valid path for fileName and ensures that the directory tree it would be placed on already exists.
        /// </summary>
        string GetPath(string nameInStorage);

        /// <summary>
        /// Opens a stream for reading and/or writing a file under StorageRoot.
        /// </summary>
        Stream GetStream(string nameInStorage, FileMode mode, FileAccess access);

        /// <summary>
        /// Opens a stream for reading and/or writing a file under TempRoot.
        /// </summary>
        Stream GetTempStream(string nameInTemp, FileMode mode, FileAccess access);

        /// <summary>
        /// Moves a file from TempRoot to StorageRoot.
        /// </summary>
        void ImportFileFromTemp(string nameInTemp, string nameInStorage);

        /// <summary>
        /// Tests for the existence of a file under StorageRoot.
        /// </summary>
        bool HasFile(string nameInStorage);

        /// <summary>
        /// Tests for the existence of a file under StorageRoot. If the file exists
        /// then remove it.
        /// </summary>
        void DeleteStoredFile(string nameInStorage);

        /// <summary>
        /// Tests for the existence of a file under TempRoot. If the file exists
        /// then remove it.
        /// </summary>
        void DeleteTempFile(string nameInTemp);

        /// <summary>
        /// Creates an implementation of IFileCache whose root path is a subdirectory
        /// of the current object's root path.
        /// </summary>
        IFileCache CreateChild(string relativeName);

        /// <summary>
        /// Recursively deletes the cache subdirectories for storage and temp.
        /// </summary>
        void Delete();
    }
}
