/*
 * Holds one account's identity, role bits, email, user, password, activation and lockout flags,
 * owning and managing organizations, last login time and overage alert count, marked for the model
 * serializer. Its only logic tests role membership and builds a short text label.
 */
using System;
using Velvarel.Core;
using Velvarel.Core.Logic;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
    [ModelSerializable]
    public class Account
    {
        #region Properties

        public OverlayId Id { get; set; }

        public Role Roles { get; set; }

        public string Email { get; set; }

        public User User { get; set; }

        public string Password { get; set; }

        public bool Activated { get; set; }

        public DateTime ActivatedDateTime { get; set; }

        public bool IsLockedOut { get; set; }

        public bool IsDistributorManaged { get; set; }

        public Organization OwnerOrganization { get; set; }

        public Organization ManagerOrganization { get; set; }

        public DateTime LastRegisteredLogin { get; set; }

        public int OverageAlertCount { get; set; }
        #endregion

        #region Methods

        public bool IsMemberOf(Role role)
        {
            // Bitwise test that is true when any bit of role is also set in Roles, so a
            // combination of several roles passes if the account holds just one of them.
            return (Roles & role) > 0;
        }

        public override string ToString()
        {
            // Only Id goes into the text, so email and password stay out of anything built from
            // this string.
            return String.Format("User {0}.", Id);
        }
        #endregion
    }
}
