using System;
using System.IO;
using Alphaleonis.Win32.Filesystem;

namespace Velvarel.Core.FS
{
    /// <summary>
    /// Provides static methods for the creation, copying, deletion, moving, and opening of a single file, 
    /// and aids in the creation of <see cref="FileStream"/> objects.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class behaves like "real" <see cref="File">File</see> class, provided by .NET framework, 
    /// except that it supports long paths (longer than 259 characters), while "real" File class doesn't.
    /// It can be used as a drop-in replacement for "real" <see cref="File">File</see> class.
    /// </para>
    /// <para>The following tools do not support long paths and can not be used directly with this class:
    /// <list type="bullet">
    ///         <item>
    ///             <description>Windows Explorer</description>
    ///         </item>
    ///         <item>
    ///             <description>Microsoft Command Processor (cmd.exe)</description>
    ///         </item>
    ///         <item>
    ///             <description>COMDLG32 functions</description>
    ///         </item>
    /// </list> 
    ///  Moreover some .NET functionality does not support long paths. 
    /// Many of those limitations could be overcome by using the corresponding classes from this library.</para>
    /// </remarks>
    public static class File
    {
        /// <summary>
        /// The Win32 access-denied error code, compared with the last Win32 error in Delete.
        /// </summary>
        private const int ErrorAccessDenied = 5;

        /// <summary>
        /// Determines whether the specified file exists.
        /// </summary>
        /// <param name="path">The file to check.</param>
        /// <returns>true if the caller has the required permissions and path contains the name of an existing file; 
        /// otherwise, false. This method also returns false if path is null, an invalid path, or a zero-length string. 
        /// If the caller does not have sufficient permissions to read the specified file, no exception is thrown and the method returns false regardless of the existence of path.</returns>
        public static bool Exists(string path)
        {
            // A null or empty path returns false before either backend sees it, so no exception
            // escapes for such input.
            if (string.IsNullOrEmpty(path))
                return false;

            if (MonoUtil.IsRunningOnMono)
                return System.IO.File.Exists(path);

            // Only the AlphaFS branch converts the path. Mono receives it as given.
            return Alphaleonis.Win32.Filesystem.File.Exists(PathUtil.GetLongPathIfNeeded(path));
        }

        /// <summary>
        /// Opens a <see cref="FileStream"/> on the specified path, having the specified mode 
        /// with read, write, or read/write access and specified sharing option.
        /// </summary>
        /// <param name="path">The file to open.</param>
        /// <param name="mode">A FileMode value that specifies whether a file is created 
        /// if one does not exist, and determines 
        /// whether the contents of existing files are retained or 
        /// overwritten.</param>
        /// <returns>A <see cref="FileStream"/> opened in the specified mode and path, with read/write access and not shared.</returns>
        public static FileStream Open(string path, FileMode mode)
        {
            if (MonoUtil.IsRunningOnMono)
                return System.IO.File.Open(path, (System.IO.FileMode)mode);

            return Alphaleonis.Win32.Filesystem.File.Open(PathUtil.GetLongPathIfNeeded(path), EnumUtil.ToAlphaFileMode(mode));
        }

        /// <summary>
        /// Opens a <see cref="FileStream"/> on the specified path, having the specified mode 
        /// with read, write, or read/write access and specified sharing option.
        /// </summary>
        /// <param name="path">The file to open.</param>
        /// <param name="mode">A FileMode value that specifies whether a file is created 
        /// if one does not exist, and determines 
        /// whether the contents of existing files are retained or 
        /// overwritten.</param>
        /// <param name="access">A FileAccess value that specifies the operations that can be performed on the file.</param>
        /// <returns>A <see cref="FileStream"/> opened in the specified mode and path, with the specified access and not shared.</returns>
        public static FileStream Open(string path, FileMode mode, FileAccess access)
        {
            if (MonoUtil.IsRunningOnMono)
                return System.IO.File.Open(path, (System.IO.FileMode)mode, (System.IO.FileAccess)access);

            return Alphaleonis.Win32.Filesystem.File.Open(PathUtil.GetLongPathIfNeeded(path), EnumUtil.ToAlphaFileMode(mode), EnumUtil.ToAlphaFileAccess(access));
        }

        /// <summary>
        /// Opens a <see cref="FileStream"/> on the specified path, having the specified mode 
        /// with read, write, or read/write access and specified sharing option.
        /// </summary>
        /// <param name="path">The file to open.</param>
        /// <param name="mode">A FileMode value that specifies whether a file is created 
        /// if one does not exist, and determines 
        /// whether the contents of existing files are retained or 
        /// overwritten.</param>
        /// <param name="access">A FileAccess value that specifies the operations that can be performed on the file.</param>
        /// <param name="share">A FileShare value specifying the type of access other <see cref="FileStream">FileStreams</see> 
        /// have to this file.</param>
        /// <returns>A <see cref="FileStream"/> opened in the specified mode and path, with the specified access and sharing options.</returns>
        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            if (MonoUtil.IsRunningOnMono)
                return System.IO.File.Open(path, (System.IO.FileMode)mode, (System.IO.FileAccess)access, (System.IO.FileShare)share);

            // EnumUtil.ToAlphaFileShare throws NotSupportedException if share includes
            // FileShare.Inheritable.
            return Alphaleonis.Win32.Filesystem.File.Open(PathUtil.GetLongPathIfNeeded(path), EnumUtil.ToAlphaFileMode(mode), EnumUtil.ToAlphaFileAccess(access), EnumUtil.ToAlphaFileShare(share));
        }

        /// <summary>
        /// Opens a <see cref="FileStream"/> on the specified path, having the specified mode 
        /// with read, write, or read/write access and specified sharing option.
        /// </summary>
        /// <param name="path">The file to open.</param>
        /// <param name="mode">A FileMode value that specifies whether a file is created 
        /// if one does not exist, and determines 
        /// whether the contents of existing files are retained or 
        /// overwritten.</param>
        /// <param name="access">A FileAccess value that specifies the operations that can be performed on the file.</param>
        /// <param name="share">A FileShare value specifying the type of access other <see cref="FileStream">FileStreams</see> 
        /// have to this file.</param>
        /// <param name="bufferSize">The size, in bytes, of the buffer to use internally by the <see cref="FileStream"/>.</param>
        /// <returns>A <see cref="FileStream"/> opened in the specified mode and path, with the specified access and sharing options.</returns>
        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize)
        {
            // System.IO.File.Open has no buffer-size overload, so Mono builds the FileStream
            // directly.
            if (MonoUtil.IsRunningOnMono)
                return new FileStream(path, (System.IO.FileMode)mode, (System.IO.FileAccess)access, (System.IO.FileShare)share, bufferSize);
            else
                return Alphaleonis.Win32.Filesystem.File.Open(PathUtil.GetLongPathIfNeeded(path), EnumUtil.ToAlphaFileMode(mode), EnumUtil.ToAlphaFileAccess(access), EnumUtil.ToAlphaFileShare(share), bufferSize, System.IO.FileOptions.None);
        }

        /// <summary>
        /// Opens a <see cref="FileStream"/> on the specified path, having the specified mode 
        /// with read, write, or read/write access and specified sharing option.
        /// </summary>
        /// <param name="path">The file to open.</param>
        /// <param name="mode">A FileMode value that specifies whether a file is created 
        /// if one does not exist, and determines 
        /// whether the contents of existing files are retained or 
        /// overwritten.</param>
        /// <param name="access">A FileAccess value that specifies the operations that can be performed on the file.</param>
        /// <param name="share">A FileShare value specifying the type of access other <see cref="FileStream">FileStreams</see> 
        /// have to this file.</param>
        /// <param name="bufferSize">The size, in bytes, of the buffer to use internally by the <see cref="FileStream"/>.</param>
        /// <param name="options">A value that specifies additional file options.</param>
        /// <returns>A <see cref="FileStream"/> opened in the specified mode and path, with the specified access and sharing options.</returns>
        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options)
        {
            // options is cast straight across on both branches. Only mode, access and share go
            // through EnumUtil.
            if (MonoUtil.IsRunningOnMono)
                return new FileStream(path, (System.IO.FileMode)mode, (System.IO.FileAccess)access, (System.IO.FileShare)share, bufferSize, (System.IO.FileOptions)options);
            else
                return Alphaleonis.Win32.Filesystem.File.Open(PathUtil.GetLongPathIfNeeded(path), EnumUtil.ToAlphaFileMode(mode), EnumUtil.ToAlphaFileAccess(access), EnumUtil.ToAlphaFileShare(share), bufferSize, (System.IO.FileOptions)options);
        }

        /// <summary>
        /// Opens an existing file for reading. 
        /// </summary>
        /// <param name="path">The file to be opened for reading. </param>
        /// <returns>A read-only <see cref="FileStream"/> on the specified path.</returns>
        public static FileStream OpenRead(string path)
        {
            if (MonoUtil.IsRunningOnMono)
                return System.IO.File.OpenRead(path);

            return Alphaleonis.Win32.Filesystem.File.OpenRead(PathUtil.GetLongPathIfNeeded(path));
        }

        /// <summary>
        /// Creates or overwrites a file in the specified path.
        /// </summary>
        /// <param name="path">The file to be created.</param>
        /// <returns>A <see cref="FileStream"/> that provides read/write access to the specified file.</returns>
        public static FileStream Create(string path)
        {
            if (MonoUtil.IsRunningOnMono)
                return System.IO.File.Create(path);

            // Only the AlphaFS branch validates here. Mono leaves argument checks to
            // System.IO.File.Create.
            PathUtil.CheckPathArgument(path, "path", false);
            return Alphaleonis.Win32.Filesystem.File.Create(PathUtil.GetLongPathIfNeeded(path));
        }

        /// <summary>
        /// Opens a binary file, reads the contents of the file into a byte array, and then closes the file.
        /// </summary>
        /// <param name="path">The file to open for reading.</param>
        /// <returns>A byte array containing the contents of the file.</returns>
        public static byte[] ReadAllBytes(string path)
        {
            if (MonoUtil.IsRunningOnMono)
                return System.IO.File.ReadAllBytes(path);

            return Alphaleonis.Win32.Filesystem.File.ReadAllBytes(PathUtil.GetLongPathIfNeeded(path));
        }

        /// <summary>
        /// Creates a new file, writes the specified byte array to the file, and then closes the file. 
        /// If the target file already exists, it is overwritten.
        /// </summary>
        /// <param name="path">The file to write to.</param>
        /// <param name="bytes">The bytes to write to the file.</param>
        public static void WriteAllBytes(string path, byte[] bytes)
        {
            if (MonoUtil.IsRunningOnMono)
                System.IO.File.WriteAllBytes(path, bytes);
            else
                Alphaleonis.Win32.Filesystem.File.WriteAllBytes(PathUtil.GetLongPathIfNeeded(path), bytes);
        }

        /// <summary>
        /// Creates a new file, writes the specified string to the file, and then closes the file. 
        /// If the target file already exists, it is overwritten.
        /// </summary>
        /// <param name="path">The file to write to.</param>
        /// <param name="contents">The string to write to the file.</param>
        public static void WriteAllText(string path, string contents)
        {
            if (MonoUtil.IsRunningOnMono)
                System.IO.File.WriteAllText(path, contents);
            else
                Alphaleonis.Win32.Filesystem.File.WriteAllText(PathUtil.GetLongPathIfNeeded(path), contents);
        }

        /// <summary>
        /// Opens a text file, reads all lines of the file, and then closes the file.
        /// </summary>
        /// <param name="path">The file to open for reading.</param>
        /// <returns>A string containing all lines of the file.</returns>
        public static string ReadAllText(string path)
        {
            if (MonoUtil.IsRunningOnMono)
                return System.IO.File.ReadAllText(path);

            return Alphaleonis.Win32.Filesystem.File.ReadAllText(PathUtil.GetLongPathIfNeeded(path));
        }

        /// <summary>
        /// Creates a <see cref="StreamWriter"/> that appends UTF-8 encoded text to an existing file.
        ///  </summary>
        /// <param name="path">The file to append to.</param>
        /// <returns>A <see cref="StreamWriter"/> that appends UTF-8 encoded text to an existing file.</returns>
        public static StreamWriter AppendText(string path)
        {
            if (MonoUtil.IsRunningOnMono)
                return System.IO.File.AppendText(path);

            return Alphaleonis.Win32.Filesystem.File.AppendText(PathUtil.GetLongPathIfNeeded(path));
        }

        /// <summary>
        /// Deletes the specified file.
        /// </summary>
        /// <param name="path">The name of the file to be deleted. Wildcard characters are not supported.</param>
        public static void Delete(string path)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                System.IO.File.Delete(path);
                return;
            }

            // The try also covers the argument check. Its exceptions are not FileNotFoundException
            // or FileLoadException, so they reach the caller.
            try
            {
                PathUtil.CheckPathArgument(path, "path", false);
                Alphaleonis.Win32.Filesystem.File.Delete(PathUtil.GetLongPathIfNeeded(path));
                if (System.Runtime.InteropServices.Marshal.GetLastWin32Error() == ErrorAccessDenied)
                    throw new System.UnauthorizedAccessException(string.Format("Access denied on path '{0}'", path));
            }
            catch (System.IO.FileNotFoundException)
            {
                // Don't throw exception, just return, same as System.IO.File.Delete(String)
                return;
            }
            catch (System.IO.FileLoadException fle)
            {
                // FileLoadException becomes IOException, the type System.IO callers expect. The
                // path is appended to the message.
                throw new System.IO.IOException(fle.Message + path);
            }
        }

        /// <summary>
        /// Copies an existing file to a new file. Overwriting a file of the same name is not allowed.
        /// </summary>
        /// <param name="sourceFileName">The file to copy.</param>
        /// <param name="destFileName">The name of the destination file. This cannot be a directory or an existing file.</param>
        public static void Copy(string sourceFileName, string destFileName)
        {
            // With overwrite false, an existing destination surfaces as IOException on the AlphaFS
            // branch.
            Copy(sourceFileName, destFileName, false);
        }

        /// <summary>
        /// Copies an existing file to a new file, and optionally overwrites an existing file.
        /// </summary>
        /// <param name="sourceFileName">The file to copy.</param>
        /// <param name="destFileName">The name of the destination file. This cannot be a directory.</param>
        /// <param name="overwrite">
        /// true if the destination file can be overwritten; otherwise, false.
        /// </param>
        public static void Copy(string sourceFileName, string destFileName, bool overwrite)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                System.IO.File.Copy(sourceFileName, destFileName, overwrite);
                return;
            }

            // Both names are validated before anything is copied, so a bad destination fails with
            // the source untouched.
            PathUtil.CheckPathArgument(sourceFileName, "sourceFileName", true);
            PathUtil.CheckPathArgument(destFileName, "destFileName", true);

            try
            {
                Alphaleonis.Win32.Filesystem.File.Copy(PathUtil.GetLongPathIfNeeded(sourceFileName), PathUtil.GetLongPathIfNeeded(destFileName), overwrite);
            }
            catch (AlreadyExistsException aee)
            {
                // AlreadyExistsException becomes IOException, the type System.IO.File.Copy throws
                // for an existing destination when overwrite is false. Only the message is kept.
                throw new System.IO.IOException(aee.Message);
            }
        }

        /// <summary>
        /// Moves a specified file to a new location, providing the option to specify a new file name.
        /// </summary>
        /// <param name="sourceFileName">The name of the file to move.</param>
        /// <param name="destFileName">The new path and name for the file.</param>
        public static void Move(string sourceFileName, string destFileName)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                System.IO.File.Move(sourceFileName, destFileName);
                return;
            }

            // Both names are validated before the move starts.
            PathUtil.CheckPathArgument(sourceFileName, "sourceFileName", true);
            PathUtil.CheckPathArgument(destFileName, "destFileName", true);

            try
            {
                Alphaleonis.Win32.Filesystem.File.Move(PathUtil.GetLongPathIfNeeded(sourceFileName), PathUtil.GetLongPathIfNeeded(destFileName));
            }
            catch (AlreadyExistsException aee)
            {
                // AlreadyExistsException and FileLoadException both become IOException, so callers
                // need only one catch for either case.
                throw new System.IO.IOException(aee.Message);
            }
            catch (System.IO.FileLoadException fle)
            {
                throw new System.IO.IOException(fle.Message);
            }
        }

        /// <summary>
        /// Replaces the contents of a specified file with the contents of another file, deleting the original file, 
        /// and creating a backup of the replaced file.
        /// </summary>
        /// <param name="sourceFileName">The name of a file that replaces the file specified by <paramref name="destinationFileName"/>.</param>
        /// <param name="destinationFileName">The name of the file being replaced.</param>
        /// <param name="destinationBackupFileName">The name of the backup file.</param>
        public static void Replace(string sourceFileName, string destinationFileName, string destinationBackupFileName)
        {
            if (MonoUtil.IsRunningOnMono)
                System.IO.File.Replace(sourceFileName, destinationFileName, destinationBackupFileName);
            else
                Alphaleonis.Win32.Filesystem.File.Replace(PathUtil.GetLongPathIfNeeded(sourceFileName), PathUtil.GetLongPathIfNeeded(destinationFileName), PathUtil.GetLongPathIfNeeded(destinationBackupFileName));
        }

        /// <summary>
        /// Creates or opens a file for writing UTF-8 encoded text.
        /// </summary>
        /// <param name="path">The file to be opened for writing.</param>
        /// <returns>A new <see cref="StreamWriter"/> that writes to the specified file using UTF-8 encoding.</returns>
        public static StreamWriter CreateText(string path)
        {
            if (MonoUtil.IsRunningOnMono)
                return System.IO.File.CreateText(path);

            return Alphaleonis.Win32.Filesystem.File.CreateText(PathUtil.GetLongPathIfNeeded(path));
        }

        /// <summary>
        /// Opens an existing UTF-8 encoded text file for reading.
        /// </summary>
        /// <param name="path">The file to be opened for reading.</param>
        /// <returns>A <see cref="StreamReader"/> on the specified path.</returns>
        public static StreamReader OpenText(string path)
        {
            if (MonoUtil.IsRunningOnMono)
                return System.IO.File.OpenText(path);

            return Alphaleonis.Win32.Filesystem.File.OpenText(PathUtil.GetLongPathIfNeeded(path));
        }

        /// <summary>
        /// Gets the <see cref="FileAttributes"/> of the file on the path. 
        /// </summary>
        /// <param name="path">The path to the file.</param>
        /// <returns>The <see cref="FileAttributes"/> of the file on the path.</returns>
        /// <exception cref="System.ArgumentException">path is a null reference (Nothing in Visual Basic) or an empty string.</exception>
        /// <exception cref="System.IO.FileNotFoundException">The file cannot be found, such as when mode is FileMode.Truncate or FileMode.Open, and the file specified 
        /// by path does not exist. The file must already exist in these modes. </exception>
        public static FileAttributes GetAttributes(string path)
        {
            if (MonoUtil.IsRunningOnMono)
                return System.IO.File.GetAttributes(path);

            // The argument check runs only on the AlphaFS branch, before the path is converted.
            PathUtil.CheckPathArgument(path, "path", false);
            return Alphaleonis.Win32.Filesystem.File.GetAttributes(PathUtil.GetLongPathIfNeeded(path));
        }

        /// <summary>
        /// Sets the specified <see cref="FileAttributes"/> of the file on the specified path. 
        /// </summary>
        /// <param name="path">The path to the file.</param>
        /// <param name="fileAttributes">A bitwise combination of the enumeration values.</param>
        public static void SetAttributes(string path, FileAttributes fileAttributes)
        {
            if (MonoUtil.IsRunningOnMono)
                System.IO.File.SetAttributes(path, fileAttributes);
            else
                Alphaleonis.Win32.Filesystem.File.SetAttributes(PathUtil.GetLongPathIfNeeded(path), fileAttributes);
        }

        /// <summary>
        /// Gets the creation date and time of a file.
        /// </summary>
        /// <param name="path">The path of the file.</param>
        /// <returns>A <see cref="DateTime"/> structure set to the creation date and time for the specified file.</returns>
        public static DateTime GetCreationTime(string path)
        {
            if (MonoUtil.IsRunningOnMono)
                return System.IO.File.GetCreationTime(path);

            PathUtil.CheckPathArgument(path, "path", false);
            // Only FileNotFoundException is caught. Other failures, such as a missing directory,
            // still reach the caller.
            try
            {
                return Alphaleonis.Win32.Filesystem.File.GetCreationTime(PathUtil.GetLongPathIfNeeded(path));
            }
            catch (FileNotFoundException)
            {
                // A missing file gives the file-time zero in local time instead of an exception.
                // This matches what System.IO.File returns on the Mono branch.
                return DateTime.FromFileTime(0L);
            }
        }

        /// <summary>
        /// Sets the date and time the file was created.
        /// </summary>
        /// <param name="path">The path of the file.</param>
        /// <param name="creationTime">A <see cref="DateTime"/> containing the value to set for the creation date and time of <paramref name="path"/>. 
        /// This value is expressed in local time.</param>
        public static void SetCreationTime(string path, DateTime creationTime)
        {
            if (MonoUtil.IsRunningOnMono)
                System.IO.File.SetCreationTime(path, creationTime);
            else
            {
                // No catch here, so setting a time on a missing file throws rather than being
                // ignored as in the getter.
                PathUtil.CheckPathArgument(path, "path", false);
                Alphaleonis.Win32.Filesystem.File.SetCreationTime(PathUtil.GetLongPathIfNeeded(path), creationTime);
            }
        }

        /// <summary>
        /// Returns the creation date and time of the specified file or directory.
        /// </summary>
        /// <param name="path">The file or directory for which to obtain creation date and time information.</param>
        /// <returns>A structure set to the creation date and time for the specified file or directory. 
        /// This value is expressed in UTC time.</returns>
        public static DateTime GetCreationTimeUtc(string path)
        {
            if (MonoUtil.IsRunningOnMono)
                return System.IO.File.GetCreationTimeUtc(path);

            PathUtil.CheckPathArgument(path, "path", false);
            try
            {
                return Alphaleonis.Win32.Filesystem.File.GetCreationTimeUtc(PathUtil.GetLongPathIfNeeded(path));
            }
            catch (FileNotFoundException)
            {
                // The UTC getters use FromFileTimeUtc, so the fallback keeps DateTimeKind.Utc.
                // Swapping it with FromFileTime would shift the value by the local offset.
                return DateTime.FromFileTimeUtc(0L);
            }
        }

        /// <summary>
        /// Sets the date and time, in Coordinated Universal Time (UTC) format, that the specified file was created.
        /// </summary>
        /// <param name="path">The file for which to set the creation date and time information.</param>
        /// <param name="creationTime">An object containing the value to set for the creation date and time of path. 
        /// This value is expressed in UTC time.</param>
        public static void SetCreationTimeUtc(string path, DateTime creationTime)
        {
            if (MonoUtil.IsRunningOnMono)
                System.IO.File.SetCreationTimeUtc(path, creationTime);
            else
            {
                PathUtil.CheckPathArgument(path, "path", false);
                Alphaleonis.Win32.Filesystem.File.SetCreationTimeUtc(PathUtil.GetLongPathIfNeeded(path), creationTime);
            }
        }

        /// <summary>
        /// Returns the date and time the specified file or directory was last accessed.
        /// </summary>
        /// <param name="path">The file for which to obtain access date and time information.</param>
        /// <returns>A structure set to the date and time that the specified file or directory was last accessed. 
        /// This value is expressed in local time.</returns>
        public static DateTime GetLastAccessTime(string path)
        {
            if (MonoUtil.IsRunningOnMono)
                return System.IO.File.GetLastAccessTime(path);

            PathUtil.CheckPathArgument(path, "path", false);
            try
            {
                return Alphaleonis.Win32.Filesystem.File.GetLastAccessTime(PathUtil.GetLongPathIfNeeded(path));
            }
            catch (FileNotFoundException)
            {
                // Same fallback as GetCreationTime: file-time zero in local time for a missing
                // file.
                return DateTime.FromFileTime(0L);
            }
        }

        /// <summary>
        /// Sets the date and time the specified file was last accessed.
        /// </summary>
        /// <param name="path">The file for which to set the access date and time information.</param>
        /// <param name="lastAccessTime">An object containing the value to set for the access date and time of the file. 
        /// This value is expressed in local time.</param>
        public static void SetLastAccessTime(string path, DateTime lastAccessTime)
        {
            if (MonoUtil.IsRunningOnMono)
                System.IO.File.SetLastAccessTime(path, lastAccessTime);
            else
            {
                PathUtil.CheckPathArgument(path, "path", false);
                Alphaleonis.Win32.Filesystem.File.SetLastAccessTime(PathUtil.GetLongPathIfNeeded(path), lastAccessTime);
            }
        }

        /// <summary>
        /// Returns the date and time the specified file or directory was last accessed.
        /// </summary>
        /// <param name="path">The file or directory for which to obtain access date and time information.</param>
        /// <returns>A <see cref="DateTime"/> structure set to the date and time the specified file or directory was last accessed. 
        /// This value is expressed in UTC time.</returns>
        public static DateTime GetLastAccessTimeUtc(string path)
        {
            if (MonoUtil.IsRunningOnMono)
                return System.IO.File.GetLastAccessTimeUtc(path);

            PathUtil.CheckPathArgument(path, "path", false);
            try
            {
                return Alphaleonis.Win32.Filesystem.File.GetLastAccessTimeUtc(PathUtil.GetLongPathIfNeeded(path));
            }
            catch (FileNotFoundException)
            {
                // The UTC fallback matches GetCreationTimeUtc.
                return DateTime.FromFileTimeUtc(0L);
            }
        }

        /// <summary>
        /// Sets the date and time, in Coordinated Universal Time (UTC) format, that the specified file was last accessed.
        /// </summary>
        /// <param name="path">The file for which to set the access date and time information.</param>
        /// <param name="lastAccessTime">An object containing the value to set for the access date and time of <paramref name="path"/>. 
        /// This value is expressed in UTC time.</param>
        public static void SetLastAccessTimeUtc(string path, DateTime lastAccessTime)
        {
            if (MonoUtil.IsRunningOnMono)
                System.IO.File.SetLastAccessTimeUtc(path, lastAccessTime);
            else
            {
                PathUtil.CheckPathArgument(path, "path", false);
                Alphaleonis.Win32.Filesystem.File.SetLastAccessTimeUtc(PathUtil.GetLongPathIfNeeded(path), lastAccessTime);
            }
        }

        /// <summary>
        /// Returns the date and time the specified file or directory was last written to.
        /// </summary>
        /// <param name="path">The file or directory for which to obtain write date and time information.</param>
        /// <returns>A structure set to the date and time the specified file or directory was last written to. 
        /// This value is expressed in local time.</returns>
        public static DateTime GetLastWriteTime(string path)
        {
            if (MonoUtil.IsRunningOnMono)
                return System.IO.File.GetLastWriteTime(path);

            PathUtil.CheckPathArgument(path, "path", false);
            try
            {
                return Alphaleonis.Win32.Filesystem.File.GetLastWriteTime(PathUtil.GetLongPathIfNeeded(path));
            }
            catch (FileNotFoundException)
            {
                // Local file-time zero for a missing file, as in the other local-time getters.
                return DateTime.FromFileTime(0L);
            }
        }

        /// <summary>
        /// Sets the date and time that the specified file was last written to.
        /// </summary>
        /// <param name="path">The file for which to set the date and time information.</param>
        /// <param name="lastWriteTime">An object containing the value to set for the write date and time of <paramref name="path"/>. 
        /// This value is expressed in local time.</param>
        public static void SetLastWriteTime(string path, DateTime lastWriteTime)
        {
            if (MonoUtil.IsRunningOnMono)
                System.IO.File.SetLastWriteTime(path, lastWriteTime);
            else
            {
                PathUtil.CheckPathArgument(path, "path", false);
                Alphaleonis.Win32.Filesystem.File.SetLastWriteTime(PathUtil.GetLongPathIfNeeded(path), lastWriteTime);
            }
        }

        /// <summary>
        /// Returns the date and time, in Coordinated Universal Time (UTC) format, that the specified file or directory was last written to.
        /// </summary>
        /// <param name="path">The name of file or directory for which to obtain write date and time information.</param>
        /// <returns>A structure set to the date and time that the specified file or directory was last written to. 
        /// This value is expressed in UTC time.</returns>
        public static DateTime GetLastWriteTimeUtc(string path)
        {
            if (MonoUtil.IsRunningOnMono)
                return System.IO.File.GetLastWriteTimeUtc(path);

            PathUtil.CheckPathArgument(path, "path", false);
            try
            {
                return Alphaleonis.Win32.Filesystem.File.GetLastWriteTimeUtc(PathUtil.GetLongPathIfNeeded(path));
            }
            catch (FileNotFoundException)
            {
                // The UTC fallback for a missing file keeps DateTimeKind.Utc.
                return DateTime.FromFileTimeUtc(0L);
            }
        }

        /// <summary>
        /// Sets the date and time, in Coordinated Universal Time (UTC) format, that the specified file was last written to.
        /// </summary>
        /// <param name="path">The file for which to set the date and time information.</param>
        /// <param name="lastWriteTimeUtc">An object containing the value to set for the access date and time of <paramref name="path"/>. 
        /// This value is expressed in UTC time.</param>
        public static void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc)
        {
            if (MonoUtil.IsRunningOnMono)
                System.IO.File.SetLastWriteTimeUtc(path, lastWriteTimeUtc);
            else
            {
                PathUtil.CheckPathArgument(path, "path", false);
                Alphaleonis.Win32.Filesystem.File.SetLastWriteTimeUtc(PathUtil.GetLongPathIfNeeded(path), lastWriteTimeUtc);
            }
        }

    }

}
