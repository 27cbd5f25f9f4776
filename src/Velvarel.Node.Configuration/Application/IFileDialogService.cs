/*
 * Folder browser contract: set Description, call FolderBrowserDialog, then read Path.
 */
namespace Velvarel.Node.Application
{
    public interface IFileDialogService
    {
        string Path { get; }
        string Description { get; set; }

        bool FolderBrowserDialog();
    }
}
