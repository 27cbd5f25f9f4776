/*
 * Describes one synced folder mapping for a view. It holds two ulong ids, also exposed as strings
 * for form round-trips, along with the local and cloud paths, three flags, and progress counters
 * that only code in this assembly can set.
 */
using System.ComponentModel.DataAnnotations;

namespace Velvarel.Node.Web.Models
{
    public class SyncFolderModel : MasterViewModel
    {
        public string FolderIdString
        {
            get
            {
                return FolderId.ToString();
            }
            set
            {
                // ulong.Parse throws on null, empty, non-numeric or negative text and on values
                // above ulong.MaxValue; "0" is accepted.
                FolderId = ulong.Parse(value);
            }
        }

        public string CloudFolderIdString
        {
            get
            {
                return CloudFolderId.ToString();
            }
            set
            {
                CloudFolderId = ulong.Parse(value);
            }
        }

        public ulong FolderId { get; set; }

        public ulong CloudFolderId { get; set; }

        public string LocalFolder { get; set; }

        public string CloudFolder { get; set;  }

        public bool ReadOnly { get; set; }

        public bool VolumeSnapshots { get; set; }

        public bool IsDownload { get; set; }

        public int TotalFiles { get; internal set; }

        public int PendingFiles { get; internal set; }

        public int SyncedFiles { get; internal set; }

        public string FileInProgress { get; internal set; }

        public string LastTimeReported { get; internal set; }

        public long SizeOfSyncdData { get; internal set; }
    }
}
