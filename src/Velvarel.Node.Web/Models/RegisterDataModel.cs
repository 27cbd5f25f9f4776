/*
 * Plain data holder for a registration form's contact, credential and promo-code fields on top of
 * MasterViewModel, with no validation or logic of its own.
 */
namespace Velvarel.Node.Web.Models
{
    public class RegisterDataModel : MasterViewModel
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Company { get; set; }

        public string Phone { get; set; }

        public string Email { get; set; }

        public string Password { get; set; }

        public string PasswordConfirmation { get; set; }

        public string PromoCode { get; set; }
    }
}
