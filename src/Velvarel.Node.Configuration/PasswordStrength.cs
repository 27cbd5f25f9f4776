/*
 * Five password strength levels, ordered from Weakest (0) to Strongest (4).
 */
namespace Velvarel.Node.Configuration
{
    public enum PasswordStrength
    {
        Weakest,
        Weak,
        Medium,
        Strong,
        Strongest
    }
}
