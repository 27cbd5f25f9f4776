using System.Diagnostics.CodeAnalysis;
using Velvarel.Core;
using Velvarel.Core.Synchronization;

namespace Velvarel.Control.Client.Pipeline.Upload
{
    /// <summary>
    /// Defines a composite unique ID for a file upload operation. There may be multiple versions of the same file path uploaded
    /// concurrently, thus the version number is included in the ID.
    /// </summary>
    public class FileUploadId
    {
        /// <summary>
        /// The default VersionElement stands for the version, so IDs made this way only match other
        /// IDs with that default version.
        /// </summary>
        public FileUploadId(string filePath)
            : this(filePath, default (VersionElement))
        {
        }

        internal FileUploadId(string filePath, VersionElement fileVersion)
        {
            FilePath = filePath;
            EncodedFilePath = Core.Util.ByteArrayToString(FilePath.HashAndWrap(8));
            FileVersion = fileVersion;
            // The log name joins the path hash and the version hash with a dot, so two versions of
            // one path show up separately.
            ShortName = string.Format("{0}.{1}", EncodedFilePath, Core.Util.ByteArrayToString(FileVersion.ToString().HashAndWrap(4)));
        }

        public VersionElement FileVersion { get; private set; }
        public string FilePath { get; private set; }
        public string EncodedFilePath { get; private set; }
        public string ShortName { get; private set; }

        public override bool Equals(object other)
        {
            var o = other as FileUploadId;
            if (o == null) return false;

            // Two IDs are equal only when both the path and the version match, which keeps
            // concurrent uploads of different versions apart.
            return o.FileVersion == FileVersion && o.FilePath == FilePath;
        }

        [SuppressMessage("Microsoft.Naming", "CA1727", Justification = "ReSharper generated")]
        public override int GetHashCode()
        {
            // Uses the same two fields as Equals, so equal IDs always hash alike. A null path adds
            // 0.
            return FileVersion.GetHashCode() ^ (FilePath == null ? 0 : FilePath.GetHashCode());
        }
    }
}
