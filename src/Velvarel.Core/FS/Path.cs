/*
 * Each path operation checks MonoUtil.IsRunningOnMono on every call and passes its arguments
 * unchanged to System.IO.Path when it is true, or to the AlphaFS Path otherwise, returning that
 * library's result as is. Apart from the separator, which is read once when the class is
 * initialised, no state is kept, so the choice is made anew on every call.
 */
namespace Velvarel.Core.FS
{
    /// <summary>
    /// Path operations that support long paths on Windows (through AlphaFS) and use <see cref="System.IO.Path"/> on Mono.
    /// </summary>
    public static class Path
    {
        /// <summary>
        /// Read from System.IO.Path on either runtime, so it is the same character whichever branch
        /// the methods below take.
        /// </summary>
        public static readonly char DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;

        public static string Combine(string path1, string path2)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                return System.IO.Path.Combine(path1, path2);
            }

            return Alphaleonis.Win32.Filesystem.Path.Combine(path1, path2);
        }

        /// <summary>
        /// The params array goes whole to the chosen Combine overload, so a null array or a null
        /// element gets whatever that library does with it.
        /// </summary>
        public static string CombineMultiple(params string[] paths)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                return System.IO.Path.Combine(paths);
            }

            return Alphaleonis.Win32.Filesystem.Path.Combine(paths);
        }

        public static string GetDirectoryName(string path)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                return System.IO.Path.GetDirectoryName(path);
            }

            return Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(path);
        }

        public static string GetFileName(string path)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                return System.IO.Path.GetFileName(path);
            }

            return Alphaleonis.Win32.Filesystem.Path.GetFileName(path);
        }

        public static string GetFullPath(string path)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                return System.IO.Path.GetFullPath(path);
            }

            return Alphaleonis.Win32.Filesystem.Path.GetFullPath(path);
        }

        public static string GetPathRoot(string path)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                return System.IO.Path.GetPathRoot(path);
            }

            return Alphaleonis.Win32.Filesystem.Path.GetPathRoot(path);
        }

        public static bool IsPathRooted(string path)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                return System.IO.Path.IsPathRooted(path);
            }

            return Alphaleonis.Win32.Filesystem.Path.IsPathRooted(path);
        }

        /// <summary>
        /// These two have no AlphaFS branch: the name and the temp directory come from
        /// System.IO.Path on both runtimes.
        /// </summary>
        public static string GetRandomFileName()
        {
            return System.IO.Path.GetRandomFileName();
        }

        public static string GetTempPath()
        {
            return System.IO.Path.GetTempPath();
        }
    }
}
