namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// SubscriptionArticleType is used to determine if the subscription
    /// entry that's being operated on is for a node or Service Provider organization.
    /// </summary>
    public enum SubscriptionArticleType : byte
    {
        /// <summary>
        /// Represents service provider organization subscription.
        /// </summary>
        ServiceProviderOrganization = 0,
        /// <summary>
        /// Represents node subscription.
        /// </summary>
        Node = 1
    }

    /// <summary>
    /// SubscriptionType enum is used to indicate which subscription an subscriber
    /// can subscribe to or unsubscribe from.
    /// </summary>
    public enum SubscriptionType : byte
    {
        /// <summary>
        /// Represents service provider daily status report subscription.
        /// </summary>
        ServiceProviderDailyStatusReport = 12,
        /// <summary>
        /// Represents customer first warning of their data deletion subscription.
        /// </summary>
        OrganizationDataRetentionFirstWarningReport = 14,
        /// <summary>
        /// Represents customer second warning of their data deletion subscription.
        /// </summary>
        OrganizationDataRetentionSecondWarningReport = 15,
        /// <summary>
        /// Represents customer data deletion subscription.
        /// </summary>
        OrganizationDataRetentionDeletedReport = 16
    }
}
