using System.IO;

namespace Velvarel.Core
{
    /// <summary>
    /// Space facts of the volume that holds a path.
    /// </summary>
    public static class PathInfo
    {
        /// <summary>
        /// Gets the bytes available to this user, the volume's size and its free bytes.
        /// </summary>
        public static void GetDriveInfo(string path, out long available, out long total, out long free)
        {
            // GetFullPath resolves a relative path against the current directory before the volume
            // is picked.
            var drive = new DriveInfo(System.IO.Path.GetFullPath(path));
            // Can be below TotalFreeSpace when disk quotas apply to this user.
            available = drive.AvailableFreeSpace;
            total = drive.TotalSize;
            free = drive.TotalFreeSpace;
        }

        public static long FreeSpaceForThisUser(string path)
        {
            return new DriveInfo(System.IO.Path.GetFullPath(path)).AvailableFreeSpace;
        }
    }
}
