using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Velvarel.Core.Networking
{
    /// <summary>
    /// A connection to a Windows network share opened with given credentials. Under Mono the
    /// system mounts shares itself, so connecting only checks that the path can be reached.
    /// </summary>
    public class NetworkResourceConnection : IDisposable
    {
        private const int ResourceTypeDisk = 1;

        private string connectedPath;

        /// <summary>
        /// Field order and Unicode strings must match the Win32 NETRESOURCE layout that mpr.dll
        /// reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NetResource
        {
            public int Scope;
            public int Type;
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(ref NetResource netResource, string password, string userName, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        /// <summary>
        /// Connects to the share holding the path; true when the path can then be used.
        /// </summary>
        public bool Connect(string path, string userName, string password)
        {
            // Under Mono the user name and password are ignored and connectedPath stays null, so
            // Dispose cancels nothing.
            if (MonoUtil.IsRunningOnMono)
            {
                return Directory.Exists(path);
            }

            var resource = new NetResource { Type = ResourceTypeDisk, RemoteName = path };
            // A nonzero result is a Win32 error code; the connection is not recorded.
            if (WNetAddConnection2(ref resource, password, userName, 0) != 0)
            {
                return false;
            }

            // Only a successful connection is recorded, and Dispose cancels only that path.
            connectedPath = path;
            return true;
        }

        /// <summary>
        /// Drops the connection to the path, even while it is in use.
        /// </summary>
        public void Cancel(string path)
        {
            if (!MonoUtil.IsRunningOnMono)
            {
                WNetCancelConnection2(path, 0, true);
            }
        }

        public void Dispose()
        {
            if (connectedPath != null)
            {
                Cancel(connectedPath);
                // Cleared so a second Dispose does nothing.
                connectedPath = null;
            }
        }
    }
}
