/*
 * Carries the user name and password pair that Account takes in and hands back.
 */
namespace Velvarel.Node.Api
{
    public class AccountData
    {
        public string Username { get; set; }

        public string Password { get; set; }
    }
}
