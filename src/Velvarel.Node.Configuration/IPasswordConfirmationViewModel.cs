/*
 * Exposes a settable password confirmation string for views that collect one.
 */
namespace Velvarel
{
    public interface IPasswordConfirmationViewModel
    {
        string PasswordConfirmation
        {
            get;
            set;
        }
    }
}
