namespace Velvarel.Node
{
    public enum SyncFolderDirection
    {
        DownloadAndUpload,
        Download,
        Upload
    }
}
