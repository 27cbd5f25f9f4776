/*
 * Maps paths on a sync folder's volume onto a Windows VSS shadow copy made through WMI, so that
 * reads see one fixed state of the files. Setup makes at most one snapshot per instance and
 * records the volume root, the shadow ID and its device path under a lock. Every read helper
 * passes its path through GetPath, which rewrites it onto the shadow device, or returns it
 * unchanged when no snapshot is active or the path lies on another volume. Close clears that state
 * first, so reads go back to live paths at once, and only then deletes the snapshot if asked. On
 * Mono, or when creation fails, no snapshot exists and reads use live paths.
 */
using System;
using System.IO;
using System.Management;
using log4net;
using Velvarel.Core;
using Velvarel.Core.FS;
using Directory = Velvarel.Core.FS.Directory;
using DirectoryInfo = Velvarel.Core.FS.DirectoryInfo;
using File = Velvarel.Core.FS.File;
using FileAccess = Velvarel.Core.FS.FileAccess;
using FileInfo = Velvarel.Core.FS.FileInfo;
using FileMode = Velvarel.Core.FS.FileMode;
using FileOptions = Velvarel.Core.FS.FileOptions;
using FileShare = Velvarel.Core.FS.FileShare;
using Path = Velvarel.Core.FS.Path;

namespace Velvarel.Node.Sync
{
    /// <summary>
    /// Reads a sync folder through a shadow copy of its volume (Windows VSS) so a scan and the reads after it see
    /// one state of the files. Without a snapshot (not set up, failed, or on Mono) the live paths are read.
    /// </summary>
    public class VolumeSnapshotManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(VolumeSnapshotManager));

        /// <summary>
        /// Guards volume, shadowId and shadowDevice, so GetPath always sees the three from one
        /// consistent moment while Setup or Close changes them.
        /// </summary>
        private readonly object guard = new object();
        /// <summary>
        /// Root of the snapshotted volume, such as "C:\" for a root folder of "C:\Sync". It is set
        /// only after the shadow copy exists.
        /// </summary>
        private string volume;
        private string shadowId;
        /// <summary>
        /// Non-null only while a snapshot is usable. GetPath treats null as "read live".
        /// </summary>
        private string shadowDevice;

        public void Setup(string rootFolder)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                Log.DebugFormat("No volume snapshot on Mono, reading '{0}' live", rootFolder);
                return;
            }

            lock (this.guard)
            {
                // A second Setup while a snapshot is held keeps the first one. Close has to run
                // before a new snapshot can be made.
                if (this.shadowId != null)
                {
                    return;
                }

                // Only the whole volume can be snapshotted, so "D:\Data\Sync" becomes "D:\".
                var root = Path.GetPathRoot(Path.GetFullPath(rootFolder));
                try
                {
                    this.CreateShadowCopy(root);
                    this.volume = root;
                    Log.InfoFormat("Created shadow copy {0} of '{1}' at {2}", this.shadowId, root, this.shadowDevice);
                }
                catch (Exception ex)
                {
                    if (ex.IsFatal())
                    {
                        throw;
                    }

                    Log.WarnFormat("Could not create a shadow copy of '{0}', reading live files: {1}", root, ex.Message);
                    // CreateShadowCopy may already have set shadowId before its device lookup
                    // failed. Clearing both fields keeps GetPath on live paths and lets a later
                    // Setup try again.
                    this.shadowId = null;
                    this.shadowDevice = null;
                }
            }
        }

        /// <summary>
        /// Stops reading through the snapshot; deleteSnapshot also removes the shadow copy, waitForDelete waits for that.
        /// </summary>
        public void Close(bool deleteSnapshot, bool waitForDelete)
        {
            string id;
            lock (this.guard)
            {
                // The ID is taken and all state is cleared under the lock, so reads switch to live
                // paths at once. The WMI deletion then runs outside the lock and does not hold up
                // GetPath.
                id = this.shadowId;
                this.shadowId = null;
                this.shadowDevice = null;
                this.volume = null;
            }

            if (id == null || !deleteSnapshot)
            {
                return;
            }

            try
            {
                DeleteShadowCopy(id, waitForDelete);
                Log.InfoFormat("Deleted shadow copy {0}", id);
            }
            catch (Exception ex)
            {
                if (ex.IsFatal())
                {
                    throw;
                }

                // A failed delete is only logged. The state was already cleared, so the ID is not
                // kept for a retry.
                Log.WarnFormat("Could not delete shadow copy {0}: {1}", id, ex.Message);
            }
        }

        public Stream GetReadStream(string path, int bufferSize)
        {
            return File.Open(this.GetPath(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, bufferSize, FileOptions.None);
        }

        public FileInfo GetFileInfo(string path)
        {
            return new FileInfo(this.GetPath(path));
        }

        public DirectoryInfo GetDirectoryInfo(string path)
        {
            return new DirectoryInfo(this.GetPath(path));
        }

        public bool FileExists(string path)
        {
            return File.Exists(this.GetPath(path));
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(this.GetPath(path));
        }

        private string GetPath(string path)
        {
            lock (this.guard)
            {
                if (this.shadowDevice == null)
                {
                    return path;
                }

                var full = Path.GetFullPath(path);
                // Paths on a volume other than the snapshotted one, compared case-insensitively,
                // are read live.
                if (!full.StartsWith(this.volume, StringComparison.OrdinalIgnoreCase))
                {
                    return path;
                }

                // For example, volume "C:\" and full path "C:\Sync\a.txt" leave "Sync\a.txt" after
                // the first three characters, and that is joined onto the shadow device path.
                return Path.Combine(this.shadowDevice, full.Substring(this.volume.Length));
            }
        }

        // WMI's Win32_ShadowCopy; kept out of the Mono path so System.Management is only loaded on Windows
        private void CreateShadowCopy(string root)
        {
            using (var shadowClass = new ManagementClass("Win32_ShadowCopy"))
            using (var inParams = shadowClass.GetMethodParameters("Create"))
            {
                inParams["Volume"] = root;
                // ClientAccessible asks VSS for a snapshot that can be read as files through its
                // device object.
                inParams["Context"] = "ClientAccessible";
                using (var outParams = shadowClass.InvokeMethod("Create", inParams, null))
                {
                    // Win32_ShadowCopy.Create reports failure as a nonzero ReturnValue instead of
                    // an exception. It is turned into an IOException, which Setup logs before
                    // falling back to live reads.
                    var result = Convert.ToUInt32(outParams["ReturnValue"]);
                    if (result != 0)
                    {
                        throw new IOException(string.Format("Win32_ShadowCopy.Create returned {0}", result));
                    }

                    this.shadowId = (string)outParams["ShadowID"];
                }
            }

            // The device path comes from a second query by the new ID. The trailing backslash lets
            // GetPath join volume-relative paths directly onto it.
            this.shadowDevice = (string)FindShadowCopy(this.shadowId)["DeviceObject"] + "\\";
        }

        private static void DeleteShadowCopy(string id, bool wait)
        {
            using (var shadow = FindShadowCopy(id))
            {
                // Delete() blocks until WMI finishes. With an observer the call is asynchronous
                // and returns before the copy is gone.
                if (wait)
                {
                    shadow.Delete();
                }
                else
                {
                    shadow.Delete(new ManagementOperationObserver());
                }
            }
        }

        private static ManagementObject FindShadowCopy(string id)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ShadowCopy WHERE ID = '" + id + "'"))
            {
                // Only the first match is returned. The searcher is disposed here, but the
                // returned object belongs to the caller to dispose.
                foreach (ManagementObject shadow in searcher.Get())
                {
                    return shadow;
                }
            }

            throw new IOException(string.Format("Shadow copy {0} not found", id));
        }
    }
}
