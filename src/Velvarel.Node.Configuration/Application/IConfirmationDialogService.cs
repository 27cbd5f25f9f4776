/*
 * Confirmation dialog contract: set the text properties and ShowCancel first, then
 * ConfirmationDialog returns a bool result.
 */
namespace Velvarel.Node.Application
{
    public interface IConfirmationDialogService
    {
        string Title { get; set; }
        string Message { get; set; }
        string NoteOfImportance { get; set; }
        bool ShowCancel { get; set; }
        bool ConfirmationDialog();
    }
}
