/*
 * Contract for a dialog that edits a CloudFolderMappingViewModel under a settable title;
 * ShowDialog returns a bool result.
 */
namespace Velvarel.Node.Configuration
{
    public interface ICloudFolderMappingSettingsDialogService
    {
        string Title
        {
            get;
            set;
        }

        CloudFolderMappingViewModel CloudFolderMapping
        {
            get;
            set;
        }

        bool ShowDialog();
    }

}
