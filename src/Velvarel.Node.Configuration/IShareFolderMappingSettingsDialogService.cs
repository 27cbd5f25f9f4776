/*
 * Contract for a dialog that edits a ShareFolderMappingViewModel under a settable title;
 * ShowDialog returns a bool result.
 */
namespace Velvarel.Node.Configuration
{
    public interface IShareFolderMappingSettingsDialogService
    {
        string Title
        {
            get;
            set;
        }

        ShareFolderMappingViewModel ShareFolderMapping
        {
            get;
            set;
        }

        bool ShowDialog();
    }

}
