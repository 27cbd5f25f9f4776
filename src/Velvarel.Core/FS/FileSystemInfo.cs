/*
 * Declares an abstract file-system entry, leaving subclasses to supply its name, existence,
 * attributes, timestamps, refresh and delete.
 */
using System;
using System.IO;

namespace Velvarel.Core.FS
{
    public abstract class FileSystemInfo
    {
        public abstract string Name { get; }

        public abstract bool Exists { get; }

        /// <summary>
        /// Uses the System.IO flags enum, so a value can combine several attributes.
        /// </summary>
        public abstract FileAttributes Attributes { get; set; }

        public abstract string Extension { get; }

        /// <summary>
        /// Each timestamp has a local and a UTC property.
        /// </summary>
        public abstract DateTime CreationTime { get; set; }

        public abstract DateTime CreationTimeUtc { get; set; }
        
        public abstract DateTime LastAccessTime { get; set; }

        public abstract DateTime LastAccessTimeUtc { get; set; }
        
        public abstract DateTime LastWriteTimeUtc { get; set; }

        public abstract DateTime LastWriteTime { get; set; }

        public abstract string FullName { get; }

        public abstract void Refresh();

        public abstract void Delete();
    }
}
