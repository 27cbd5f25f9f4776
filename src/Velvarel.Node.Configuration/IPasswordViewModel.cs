/*
 * Exposes a settable password and a flag asking the view to focus it.
 */
namespace Velvarel
{
    public interface IPasswordViewModel
    {
        string Password
        {
            get;
            set;
        }

        bool ShouldFocus
        {
            get;
            set;
        }
    }
}
