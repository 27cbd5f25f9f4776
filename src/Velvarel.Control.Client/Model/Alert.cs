/*
 * Defines an alert record: the object it concerns, its severity, a deduplication key, how many
 * times it was counted and notified, and when it was last reported. Data-contract attributes give
 * each property a wire name, an order and a required flag. A set of string constants lists the
 * known deduplication keys, each grouped by a subject prefix before the underscore. ToString joins
 * the identifying fields into one pipe-separated line.
 */
using System;
using System.Runtime.Serialization;
using Velvarel.Core;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Description is the only optional member; the other six are marked IsRequired, so a
    /// data-contract deserializer rejects input that lacks any of them.
    /// </summary>
    [DataContract(Namespace = "http://Velvarel.Control/Model/Alert")]
    public class Alert
    {
        [DataMember(Name = "objectId", IsRequired = true, Order = 1)]
        public OverlayId ObjectId { get; set; }

        [DataMember(Name = "description", IsRequired = false, Order = 2)]
        public string Description { get; set; }

        [DataMember(Name = "severity", IsRequired = true, Order = 3)]
        public AlertSeverity Severity { get; set; }

        [DataMember(Name = "dedupId", IsRequired = true, Order = 4)]
        public string DedupId { get; set; }

        [DataMember(Name = "count", IsRequired = true, Order = 5)]
        public int Count { get; set; }

        [DataMember(Name = "notificationCount", IsRequired = true, Order = 6)]
        public int NotificationCount { get; set; }

        [DataMember(Name = "lastReported", IsRequired = true, Order = 7)]
        public DateTime LastReported { get; set; }

        /// <summary>
        /// Deduplication keys for DedupId: each value starts with its subject (Organization, Node,
        /// Contrib, Sync or Folder), then an underscore and the alert kind.
        /// </summary>
        public const string DedupIdStorageOverage = "Organization_StorageOverageAlert";
        public const string DedupIdCreditCardDeclined = "Organization_CreditCardDeclinedAlert";
        public const string DedupIdClientVersion = "Node_ClientVersionAlert";
        public const string DedupIdLowUptime = "Contrib_LowUptimeAlert";
        public const string DedupIdNodeInTraining = "Contrib_NodeInTrainingAlert";
        public const string DedupIdNoHeartbeat = "Contrib_NoHeartbeatAlert";
        public const string DedupIdNodeSuspended = "Contrib_NodeSuspendedAlert";
        public const string DedupIdNodeSyncActivity = "Sync_NodeSyncActivityAlert";
        public const string DedupIdFolderSyncActivity = "Sync_FolderSyncActivityAlert";
        public const string DedupIdFreeOrgInsufficientContribution = "Organization_InsufficientContribution";
        public const string DedupIdLowContributionBalance = "Organization_LowContributionBalance";
        public const string DedupIdFreeOrgSyncQuotaLimitApproaching = "Organization_SyncQuotaLimitApproaching";
        /// <summary>
        /// Inactive nodes and folders each have three staged keys: first warning, second warning,
        /// then deleted.
        /// </summary>
        public const string DedupIdInactiveNodeFirstWarning = "Node_InactiveAlertFirstWarning";
        public const string DedupIdInactiveNodeSecondWarning = "Node_InactiveAlertSecondWarning";
        public const string DedupIdInactiveNodeDeleted = "Node_InactiveAlertDeleted";
        public const string DedupIdInactiveFolderFirstWarning = "Folder_InactiveAlertFirstWarning";
        public const string DedupIdInactiveFolderSecondWarning = "Folder_InactiveAlertSecondWarning";
        public const string DedupIdInactiveFolderDeleted = "Folder_InactiveAlertDeleted";
        /// <summary>
        /// These six InvalidSetup keys share one prefix and differ only in their final suffix;
        /// their constant names lack the DedupId prefix used above.
        /// </summary>
        public const string ConnectWiseAgreementAdditionInvalidSetupForVelvarelServer = "ConnectWiseAgreementAddition_InvalidSetup_VelvarelServer";
        public const string ConnectWiseAgreementAdditionInvalidSetupForVelvarelUser = "ConnectWiseAgreementAddition_InvalidSetup_VelvarelUser";
        public const string ConnectWiseAgreementAdditionInvalidSetupBCSWorkstation = "ConnectWiseAgreementAddition_InvalidSetup_BCSWorkstation";
        public const string ConnectWiseAgreementAdditionInvalidSetupBCSServer = "ConnectWiseAgreementAddition_InvalidSetup_BCSServer";
        public const string ConnectWiseAgreementAdditionInvalidSetupBCSSBS = "ConnectWiseAgreementAddition_InvalidSetup_BCSSBS";
        public const string ConnectWiseAgreementAdditionInvalidSetupCloudStorageInGBs = "ConnectWiseAgreementAddition_InvalidSetup_CloudStorageInGBs";
    
        /// <summary>
        /// Yields ObjectId|DedupId|Severity|Description, with Severity as its enum name; a null or
        /// empty Description becomes the literal text No Description, e.g. an alert keyed
        /// Node_ClientVersionAlert with no description ends in
        /// |Node_ClientVersionAlert|&lt;severity&gt;|No Description.
        /// </summary>
        public override string ToString()
        {
            var text = string.Format("{0}|{1}|{2}|{3}",
                ObjectId.ToString(), DedupId, Severity.ToString(), string.IsNullOrEmpty(Description) ? "No Description" : Description);
            return text;
        }
    }
}
