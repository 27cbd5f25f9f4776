/*
 * Holds the values a sign-in view posts and shows, with no logic beyond the shared MasterViewModel
 * state; AccountActivated is nullable, so it can be unset as well as true or false.
 */
namespace Velvarel.Node.Web.Models
{
    public class LoginDataModel : MasterViewModel
    {
        public string Email { get; set; }

        public string Password { get; set; }

        public string ConfirmPassword { get; set; }

        public bool? AccountActivated { get; set; }

        public bool IsEmailVerified { get; set; }

        public string ActivationCode { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }
    }
}
