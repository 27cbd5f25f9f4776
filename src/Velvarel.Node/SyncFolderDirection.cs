/*
 * Three sync directions with many alias names. Each alias equals one of the three values, so
 * parsing any alias gives that value. Comparisons can't tell an alias from the name it equals.
 */
namespace Velvarel.Node
{
    public enum SyncFolderDirection
    {
        DownloadAndUpload,
        Download,
        Upload,

        // The names the other callers use.
        Both = DownloadAndUpload,
        UploadAndDownload = DownloadAndUpload,
        DownUp = DownloadAndUpload,
        InOut = DownloadAndUpload,
        Inbound = DownloadAndUpload,
        Share = DownloadAndUpload,
        DownloadOnly = Download,
        DownOnly = Download,
        StrictMirror = Download,
        StoreOnly = Download,
        Out = Download,
        UploadOnly = Upload,
        UpOnly = Upload,
        BackupOnly = Upload
    }
}
