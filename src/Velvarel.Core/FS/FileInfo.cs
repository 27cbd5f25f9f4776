using System;
using System.IO;
using Alphaleonis.Win32.Filesystem;

namespace Velvarel.Core.FS
{
    /// <summary>
    /// Provides methods for creating, copying, deleting, moving, and opening of files, 
    /// and aids in the creation of <see cref="FileStream"/> objects.
    /// </summary>
    public class FileInfo : FileSystemInfo
    {
        /// <summary>
        /// This holds a System.IO.FileInfo when running on Mono and an AlphaFS FileInfo otherwise.
        /// Every member picks its cast from MonoUtil.IsRunningOnMono, so the stored type must
        /// always agree with that check, or the cast throws InvalidCastException.
        /// </summary>
        private object instance;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileInfo"/> class, 
        /// which acts as a wrapper for a file path.
        /// </summary>
        /// <param name="fileName">The fully qualified name of the file, 
        /// or the relative file name.</param>
        public FileInfo(string fileName)
        {
            // The name is validated before either backend sees it. The AlphaFS branch also gets
            // the long-path form, while Mono gets the name exactly as passed.
            PathUtil.CheckPathArgument(fileName, "fileName", false);
            if (MonoUtil.IsRunningOnMono)
                instance = new System.IO.FileInfo(fileName);
            else
                instance = new Alphaleonis.Win32.Filesystem.FileInfo(PathUtil.GetLongPathIfNeeded(fileName));
        }

        /// <summary>
        /// This constructor wraps an existing System.IO object with no path check or long-path
        /// conversion. Callers should only use it when running on Mono, since every member casts to
        /// the type that matches the runtime.
        /// </summary>
        internal FileInfo(System.IO.FileInfo fileInfo)
        {
            if (fileInfo == null) throw new System.ArgumentNullException();
            instance = fileInfo;
        }

        /// <summary>
        /// This constructor wraps an existing AlphaFS object without re-validating its path.
        /// Callers should only use it when not running on Mono, or later casts will fail.
        /// </summary>
        internal FileInfo(Alphaleonis.Win32.Filesystem.FileInfo fileInfo)
        {
            if (fileInfo == null) throw new System.ArgumentNullException();
            instance = fileInfo;
        }

        /// <summary>
        /// Gets the name of the file.
        /// </summary>
        /// <value>A string containing the name of the file.</value>
        public override string Name
        {
            get
            {
                if (!MonoUtil.IsRunningOnMono)
                    return ((Alphaleonis.Win32.Filesystem.FileSystemInfo)((Alphaleonis.Win32.Filesystem.FileInfo)instance)).Name;
                else
                    return ((System.IO.FileInfo)instance).Name;
            }
        }

        /// <summary>
        /// Gets the string representing the extension part of the file.
        /// </summary>
        /// <value>A string containing the extension.</value>
        /// <remarks>
        /// If the last character in the string returned is a period (.), the extension is considered empty.
        /// </remarks>
        public override string Extension
        {
            get
            {
                if (!MonoUtil.IsRunningOnMono)
                    return ((Alphaleonis.Win32.Filesystem.FileSystemInfo)((Alphaleonis.Win32.Filesystem.FileInfo)instance)).Extension;
                else
                    return ((System.IO.FileInfo)instance).Extension;
            }
        }

        /// <summary>
        /// Gets a value indicating whether a file or directory exists.
        /// </summary>
        /// <value>true if the file or directory exists; otherwise, false.</value>
        public override bool Exists
        {
            get
            {
                if (!MonoUtil.IsRunningOnMono)
                    return ((Alphaleonis.Win32.Filesystem.FileSystemInfo)((Alphaleonis.Win32.Filesystem.FileInfo)instance)).Exists;
                else
                    return ((System.IO.FileInfo)instance).Exists;
            }
        }

        /// <summary>
        /// Gets or sets the attributes for the current file or directory.
        /// </summary>
        /// <value>The attributes of the file as a FileAttributes value.</value>
        public override System.IO.FileAttributes Attributes
        {
            get
            {
                if (MonoUtil.IsRunningOnMono)
                    return ((System.IO.FileInfo)instance).Attributes;
                else
                    return ((Alphaleonis.Win32.Filesystem.FileInfo)instance).Exists ? ((Alphaleonis.Win32.Filesystem.FileInfo)instance).Attributes : (FileAttributes)0;
            }
            set
            {
                if (MonoUtil.IsRunningOnMono)
                    ((System.IO.FileInfo)instance).Attributes = value;
                else
                    ((Alphaleonis.Win32.Filesystem.FileInfo)instance).Attributes = value;               
            }
        }

        /// <summary>
        /// Gets or sets the creation time of the current file or directory.
        /// </summary>
        /// <value>The creation date and time of the current file or directory expressed in local time.</value>
        public override DateTime CreationTime
        {
            get
            {
                if (MonoUtil.IsRunningOnMono)
                    return ((System.IO.FileInfo)instance).CreationTime;
                else
                {
                    var time = ((Alphaleonis.Win32.Filesystem.FileInfo)instance).CreationTime;
                    // AlphaFS reports DateTime.MinValue when it has no time. That value is
                    // replaced with the file-time epoch in local time, which is what
                    // System.IO.FileInfo reports for a missing file, so both runtimes return the
                    // same value.
                    return time != DateTime.MinValue ? time : DateTime.FromFileTime(0L);
                }
            }
            set
            {
                if (MonoUtil.IsRunningOnMono)
                    ((System.IO.FileInfo)instance).CreationTime = value;
                else
                {
                    ((Alphaleonis.Win32.Filesystem.FileInfo)instance).CreationTime = value;
                    // Refreshing after the write makes later reads on this instance come from the
                    // file again rather than from state gathered before the change. The Mono
                    // branch does not refresh.
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Gets or sets the creation time, in coordinated universal time (UTC), of the current file or directory.
        /// </summary>
        /// <value>The creation date and time of the current file or directory expressed in UTC time.</value>
        public override DateTime CreationTimeUtc
        {
            get
            {
                if (MonoUtil.IsRunningOnMono)
                    return ((System.IO.FileInfo)instance).CreationTimeUtc;
                else
                {
                    var time = ((Alphaleonis.Win32.Filesystem.FileInfo)instance).CreationTimeUtc;
                    // This is the UTC counterpart of the MinValue mapping. The fallback here is
                    // the epoch in UTC, not converted to local time.
                    return time != DateTime.MinValue ? time: DateTime.FromFileTimeUtc(0L);
                }
            }
            set
            {
                if (MonoUtil.IsRunningOnMono)
                    ((System.IO.FileInfo)instance).CreationTimeUtc = value;
                else
                {
                    ((Alphaleonis.Win32.Filesystem.FileInfo)instance).CreationTimeUtc = value;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Gets or sets the time the current file or directory was last accessed.
        /// </summary>
        /// <value>The date and time the current file or directory was last accessed expressed in local time.</value>
        public override DateTime LastAccessTime
        {
            get
            {
                if (MonoUtil.IsRunningOnMono)
                    return ((System.IO.FileInfo)instance).LastAccessTime;
                else
                {
                    var time = ((Alphaleonis.Win32.Filesystem.FileInfo)instance).LastAccessTime;
                    return time != DateTime.MinValue ? time: DateTime.FromFileTime(0L);
                }
            }
            set
            {
                if (MonoUtil.IsRunningOnMono)
                    ((System.IO.FileInfo)instance).LastAccessTime = value;
                else
                {
                    ((Alphaleonis.Win32.Filesystem.FileInfo)instance).LastAccessTime = value;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Gets or sets the time, in coordinated universal time (UTC), that the current file or directory was last accessed.
        /// </summary>
        /// <value>The date and time the current file or directory was last accessed expressed in UTC time.</value>
        public override DateTime LastAccessTimeUtc
        {
            get
            {
                if (MonoUtil.IsRunningOnMono)
                    return ((System.IO.FileInfo)instance).LastAccessTimeUtc;
                else
                {
                    var time = ((Alphaleonis.Win32.Filesystem.FileInfo)instance).LastAccessTimeUtc;
                    return time != DateTime.MinValue ? time: DateTime.FromFileTimeUtc(0L);
                }
            }
            set
            {
                if (MonoUtil.IsRunningOnMono)
                    ((System.IO.FileInfo)instance).LastAccessTimeUtc = value;
                else
                {
                    ((Alphaleonis.Win32.Filesystem.FileInfo)instance).LastAccessTimeUtc = value;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Gets or sets the time when the current file or directory was last written to.
        /// </summary>
        /// <value>The last write date and time expressed in local time.</value>
        public override DateTime LastWriteTime
        {
            get
            {
                if (MonoUtil.IsRunningOnMono)
                    return ((System.IO.FileInfo)instance).LastWriteTime;
                else
                {
                    var time = ((Alphaleonis.Win32.Filesystem.FileInfo)instance).LastWriteTime;
                    return time != DateTime.MinValue ? time: DateTime.FromFileTime(0L);
                }
            }
            set
            {
                if (MonoUtil.IsRunningOnMono)
                    ((System.IO.FileInfo)instance).LastWriteTime = value;
                else
                {
                    ((Alphaleonis.Win32.Filesystem.FileInfo)instance).LastWriteTime = value;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Gets or sets the time, in coordinated universal time (UTC), when the current file or directory was last written to.
        /// </summary>
        /// <value>The last write date and time expressed in UTC time.</value>
        public override DateTime LastWriteTimeUtc
        {
            get
            {
                if (MonoUtil.IsRunningOnMono)
                    return ((System.IO.FileInfo)instance).LastWriteTimeUtc;
                else
                {
                    var time = ((Alphaleonis.Win32.Filesystem.FileInfo)instance).LastWriteTimeUtc;
                    return time != DateTime.MinValue ? time : DateTime.FromFileTimeUtc(0L);
                }
            }
            set
            {
                if (MonoUtil.IsRunningOnMono)
                    ((System.IO.FileInfo)instance).LastWriteTimeUtc = value;
                else
                {
                    ((Alphaleonis.Win32.Filesystem.FileInfo)instance).LastWriteTimeUtc = value;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Gets the full path of the directory or file.
        /// </summary>
        /// <value>A string containing the full path.</value>
        public override string FullName
        {
            get
            {
                if (MonoUtil.IsRunningOnMono)
                    return ((System.IO.FileInfo)instance).FullName;
                else
                    return ((Alphaleonis.Win32.Filesystem.FileSystemInfo)((Alphaleonis.Win32.Filesystem.FileInfo)instance)).FullName;
            }
        }

        /// <summary>
        /// Gets an instance of the parent directory.
        /// </summary>
        /// <value>A <see cref="DirectoryInfo"/> object representing the parent 
        /// directory of this file.</value>
        public DirectoryInfo Directory
        {
            // Each call builds a new DirectoryInfo around a freshly obtained parent, so results
            // are not shared between calls.
            get
            {
                if (MonoUtil.IsRunningOnMono)
                    return new DirectoryInfo(((System.IO.FileInfo)instance).Directory);
                else
                    return new DirectoryInfo(((Alphaleonis.Win32.Filesystem.FileInfo)instance).Directory);
            }
        }
       

        /// <summary>
        /// Gets a string representing the directory's full path.
        /// </summary>
        /// <value>A string representing the directory's full path.</value>
        public string DirectoryName
        {
            get
            {
                if (MonoUtil.IsRunningOnMono)
                    return ((System.IO.FileInfo)instance).DirectoryName;
                else
                    return ((Alphaleonis.Win32.Filesystem.FileInfo)instance).DirectoryName;
            }
        }

        /// <summary>
        /// Gets the size, in bytes, of the current file.
        /// </summary>
        /// <value>The size of the current file in bytes.</value>
        /// <exception cref="FileNotFoundException">If file does not exists.</exception>
        public long Length
        {
            get
            {
                if (MonoUtil.IsRunningOnMono)
                    return ((System.IO.FileInfo)instance).Length;
                else
                    return ((Alphaleonis.Win32.Filesystem.FileInfo)instance).Length;
            }
        }

        /// <summary>
        /// Creates a file.
        /// </summary>
        /// <returns>A new file.</returns>
        /// <remarks>If the file already exists, it will be overwritten without a warning.</remarks>
        public System.IO.FileStream Create()
        {
            // An existing file is truncated. The caller owns the returned stream and must dispose
            // it to release the file handle.
            if (MonoUtil.IsRunningOnMono)
                return ((System.IO.FileInfo)instance).Create();
            else
                return ((Alphaleonis.Win32.Filesystem.FileInfo)instance).Create();
        }

        /// <summary>
        /// Deletes a file.
        /// </summary>
        /// <remarks>If the target file does not exist, it is not nessesary to catch exception, since it will be ignored.
        /// It is true also for paths with non-existing directories used in path.</remarks>
        /// <exception cref="UnauthorizedAccessException">If file is read-only or caller does not have required permissions.</exception>
        public override void Delete()
        {
            if (MonoUtil.IsRunningOnMono)
                ((System.IO.FileInfo)instance).Delete();
            else
                ((Alphaleonis.Win32.Filesystem.FileInfo)instance).Delete();
        }

        /// <summary>
        /// Updates the state of the object. 
        /// </summary>
        public override void Refresh()
        {
            if (MonoUtil.IsRunningOnMono)
                ((System.IO.FileInfo)instance).Refresh();
            else
                ((Alphaleonis.Win32.Filesystem.FileInfo)instance).Refresh();
        }

        /// <summary>
        /// Creates a read-only <see cref="FileStream"/>.
        /// </summary>
        /// <returns>A new read-only <see cref="FileStream"/> object.</returns>
        public System.IO.FileStream OpenRead()
        {
            // On Mono, System.IO exceptions reach the caller unchanged. Only the AlphaFS branch
            // translates exceptions.
            if (MonoUtil.IsRunningOnMono)
                return ((System.IO.FileInfo)instance).OpenRead();
            else
            {
                try
                {
                    // AlphaFS can raise FileLoadException here. It is rethrown below as a plain
                    // IOException carrying only the message.
                    return ((Alphaleonis.Win32.Filesystem.FileInfo)instance).OpenRead();
                }
                catch (FileLoadException fle)
                {
                    // The new exception keeps neither the original type nor its stack, so callers
                    // catching FileLoadException will not see it from this method.
                    throw new System.IO.IOException(fle.Message);
                }
            }
        }

        /// <summary>
        /// Copies an existing file to a new file. 
        /// </summary>
        /// <param name="destFileName">The destination path. It cannot be a directory.</param>
        /// <returns>The destination path if existing file as copied.</returns>
        /// <exception cref="System.ArgumentException"><paramref name="destFileName"/> is a empty string.</exception>
        /// <exception cref="System.IO.FileNotFoundException">The file cannot be found.</exception>
        /// <exception cref="System.IO.DirectoryNotFoundException">The specified path is invalid (for example, it is on an unmapped drive). </exception>
        /// <exception cref="System.IO.IOException">An I/O error occurred while opening the file. -or- 
        ///<paramref name="destFileName"/> exists and is a directory.</exception>
        /// <exception cref="System.UnauthorizedAccessException"><paramref name="path"/> specified a directory. -or- The caller does not have the required permission.</exception>
        /// <exception cref="System.Security.SecurityException">The caller does not have the required permission.</exception>
        /// <remarks>Overwriting will fail on read-only files.</remarks>
        public FileInfo CopyTo(string destFileName)
        {
            // Overwrite is false, so an existing destination makes the copy fail with IOException
            // on both runtimes.
            return CopyTo(destFileName, false);
        }

        /// <summary>
        /// Copies an existing file to a new file. 
        /// </summary>
        /// <param name="destFileName">The destination path. It cannot be a directory.</param>
        /// <param name="overwrite">true to overwrite the destination file if it already exists; otherwise, false.</param>
        /// <returns>A new <see cref="FileInfo"/> for the fully qualified destination path.</returns>
        /// <exception cref="System.ArgumentException"><paramref name="destFileName"/> is a empty string.</exception>
        /// <exception cref="System.IO.FileNotFoundException">The file cannot be found. </exception>
        /// <exception cref="System.IO.DirectoryNotFoundException">The specified path is invalid (for example, it is on an unmapped drive).</exception>
        /// <exception cref="System.IO.IOException">An I/O error occurred while opening the file. -or- 
        ///<paramref name="destFileName"/> exists and is a directory.</exception>
        /// <exception cref="System.UnauthorizedAccessException"><paramref name="path"/> specified a directory.
        /// -or- The caller does not have the required permission.</exception>
        /// <exception cref="System.Security.SecurityException">The caller does not have the required permission.</exception>
        /// <remarks>Overwriting will fail on read-only files.</remarks>
        public FileInfo CopyTo(string destFileName, bool overwrite)
        {
            // On Mono the destination goes straight to System.IO, which applies its own argument
            // checks. The PathUtil check below runs only on the AlphaFS branch.
            if (MonoUtil.IsRunningOnMono)
                return new FileInfo(((System.IO.FileInfo)instance).CopyTo(destFileName, overwrite));
            else
            {
                // The destination is checked before the long-path conversion and before any file
                // is touched, so an invalid name fails without side effects.
                PathUtil.CheckPathArgument(destFileName, "destFileName", true);

                try
                {
                    // The result wraps the AlphaFS object returned for the destination, not this
                    // instance. This instance keeps pointing at the source file.
                    return new FileInfo(((Alphaleonis.Win32.Filesystem.FileInfo)instance).CopyTo(PathUtil.GetLongPathIfNeeded(destFileName), overwrite));
                }
                catch (AlreadyExistsException aee)
                {
                    // AlphaFS signals an existing destination with AlreadyExistsException. It is
                    // mapped to IOException, which is what System.IO throws when the destination
                    // exists and overwrite is false, so callers can catch one type on both
                    // runtimes.
                    throw new System.IO.IOException(aee.Message);
                }
            }
        }

        /// <summary>
        /// Moves a specified file to a new location, providing the option to specify a new file name.
        /// </summary>
        /// <param name="destFileName">The path to move the file to, which can specify a different file name.</param>
        /// <exception cref="System.ArgumentException"><paramref name="destFileName"/> is a empty string.</exception>
        /// <exception cref="FileNotFoundException"><paramref name="destFileName"/> is not existing.</exception>
        /// <exception cref="System.IO.IOException">An I/O error occurred, or if destination file already exists.</exception>
        /// <exception cref="System.Security.SecurityException">The caller does not have the required permission.</exception>
        public void MoveTo(string destFileName)
        {
            if (MonoUtil.IsRunningOnMono)
                ((System.IO.FileInfo)instance).MoveTo(destFileName);
            else
            {
                // As in CopyTo, the destination check and long-path conversion apply only on the
                // AlphaFS branch.
                PathUtil.CheckPathArgument(destFileName, "destFileName", true);

                try
                {
                    ((Alphaleonis.Win32.Filesystem.FileInfo)instance).MoveTo(PathUtil.GetLongPathIfNeeded(destFileName));
                }
                catch (AlreadyExistsException aee)
                {
                    // An existing destination surfaces as IOException on both runtimes, matching
                    // the exception documented above. Only the message of the AlphaFS exception is
                    // kept.
                    throw new System.IO.IOException(aee.Message);
                }
            }
        }

        /// <summary>
        /// Returns the path as a string.
        /// </summary>
        /// <returns>A string representing the path.</returns>
        public override string ToString()
        {
            // The AlphaFS cast matches the one used by Name, Extension and FullName, so ToString
            // binds to the same declaration.
            if (MonoUtil.IsRunningOnMono)
                return ((System.IO.FileInfo)instance).ToString();
            else
                return ((Alphaleonis.Win32.Filesystem.FileSystemInfo)((Alphaleonis.Win32.Filesystem.FileInfo)instance)).ToString();
        }

    }
}
