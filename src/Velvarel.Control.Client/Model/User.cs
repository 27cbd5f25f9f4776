/*
 * Extends Account with name fields, password change and reset values, an activation code, a report
 * frequency and five opt-in flags, and adds no behaviour of its own.
 */
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents a user account.
    /// </summary>
    [ModelSerializable]
    public class User : Account
    {
        public User() { }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string ConfirmPassword { get; set; }

        public string NewPassword { get; set; }

        /// <summary>
        /// Carried only as data; nothing in this class checks NewPassword or ConfirmPassword
        /// against it.
        /// </summary>
        public int MinimumPasswordLength { get; set; }

        public string ActivationCode { get; set; }

        public string PasswordResetCode { get; set; }

        public Frequency ReportFrequency { get; set; }

        public bool IsEnabledReleaseNotification { get; set; }

        public bool IsEnabledQuarterlyNewsletter { get; set; }

        public bool IsEnabledEventInvites { get; set; }

        public bool IsEnabledBestPracticesAndTips { get; set; }

        public bool IsEnabledOffersAndPromotions { get; set; }
    }
}
