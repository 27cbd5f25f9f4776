using System.ComponentModel;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents the service level associated with each organization.
    /// </summary>
    public enum SupportPlan
    {
        /// <summary>
        /// Description holds the display text. Numbers are implicit from 0, so inserting a member
        /// shifts every later value.
        /// </summary>
        [Description("FREE")]
        Free = 0,
        [Description("Professional")]
        Professional,
        [Description("Business")]
        Business,
        [Description("Premier/Reseller")]
        Premier
    }

    /// <summary>
    /// Represents whether an organization is billed in a monthly or annual cycle.
    /// </summary>
    public enum BillingFrequency
    {
        /// <summary>
        /// Monthly is 0, so an unset value reads as Monthly.
        /// </summary>
        Monthly = 0,
        Annual
    }

    /// <summary>
    /// Represents the type of payment.
    /// </summary>
    public enum PaymentInfoType
    {
        Purchase = 0,
        Update
    }
}
