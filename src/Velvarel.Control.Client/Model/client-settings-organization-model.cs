/*
 * Holds an organization account record and derives its storage figures from used space, pledged
 * volume space, storage credits received and a FreePolicyConfigSettings policy. AdjustedUsedSpace
 * subtracts the free allowance from used space. StorageExcess and StorageOverage compare pledged
 * space against twice that adjusted figure, and CloudSpaceAvailable builds on both. Quota and
 * Restricted apply the policy thresholds directly. Most computed properties read
 * OrganizationSpaceUsed and FreePolicyConfigSettings, which the parameterless constructor creates
 * and the id-based constructors do not.
 */
namespace Velvarel.Control.Client.Model
{
    using System;
    using System.Collections.Generic;
    using System.Web.Script.Serialization;
    using Velvarel.Core;
    using Velvarel.Control.Client;

    // This represents person or group or company account in the system.
    public class Organization
    {
        #region Create

        /// <summary>
        /// Creates the nested User and OrganizationSpaceUsed objects and a default
        /// FreePolicyConfigSettings, all of which the computed storage properties and ToString
        /// read.
        /// </summary>
        public Organization()
        {
            User = new User();
            OrganizationSpaceUsed = new OrganizationSpaceUsed();
            if (FreePolicyConfigSettings == null)
                FreePolicyConfigSettings = new FreePolicyConfigSettings();
        }

        /// <summary>
        /// Runs the parameterless constructor first and then replaces its default policy. Passing
        /// null leaves the policy null, in which case Quota reports 0 and Restricted reports true.
        /// </summary>
        public Organization(FreePolicyConfigSettings freePolicyConfigSettings) : this()
        {
            FreePolicyConfigSettings = freePolicyConfigSettings;
        }

        /// <summary>
        /// Uses Feature.Default as the enabled feature set.
        /// </summary>
        public Organization(OverlayId id, OrganizationType type)
            : this(id, type, Feature.Default)
        {
        }

        /// <summary>
        /// Does not chain to the parameterless constructor, so User, OrganizationSpaceUsed and
        /// FreePolicyConfigSettings start null. They must be assigned before AdjustedUsedSpace,
        /// CloudSpaceAvailable, FreeStorageAmount or ToString is read.
        /// </summary>
        public Organization(OverlayId id, OrganizationType type, Feature enabledFeatures)
        {
            Id = id;
            Type = type;
            EnabledFeatures = enabledFeatures;
        }

        #endregion

        public OverlayId Id { get; set; }
        public string SalesforceId { get; set; }

        public OverlayId ManagerOrganizationId { get; set; }
        public OrganizationType Type { get; set; }
        public User User { get; set; }

        /// <summary>
        /// JavaScriptSerializer skips this property, so the enabled features neither appear in its
        /// JSON output nor get set from JSON input.
        /// </summary>
        [ScriptIgnore]
        public Feature EnabledFeatures { get; set; }

        // properties for the company's information
        public string CompanyName { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string City { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
        public string State { get; set; }
        public string PhoneNumber { get; set; }

        // properties for the company's logo
        public string LogoImageUrl { get; set; }
        public string ManagerLogoImageUrl { get; set; }

        // Number of nodes to be provisioned
        public int NumberOfNodes { get; set; }

        // Service provider nodes
        public List<Node> Nodes { get; set; }

        // Alerts
        public List<Alert> Alerts { get; set; }

        public ushort NumberOfNasDevices
        {
            // Adds the three per-type device counts. The sum is computed as an int and cast back
            // to ushort.
            get { return (ushort)(NumberOfQnapDevices + NumberOfSynologyDevices + NumberOfNetgearDevices); }
        }

        public ushort NumberOfQnapDevices { get; set; }
        public ushort NumberOfSynologyDevices { get; set; }
        public ushort NumberOfNetgearDevices { get; set; }
        public SupportPlan SupportPlan { get; set; }
        public bool PaymentSubmitted { get; set; }

        public long AdjustedUsedSpace
        {
            // Used space minus the free allowance, floored at 0. With 50 used and an allowance of
            // 30 the result is 20, and with 20 used it is 0.
            get { return (OrganizationSpaceUsed.UsedSpace - FreeStorageAmount <= 0) ? 0 : OrganizationSpaceUsed.UsedSpace - FreeStorageAmount; }
        }

        public ulong CloudSpaceAvailable
        {
            get
            {
                // Free headroom is the part of the free allowance not yet used, and it is 0 once
                // usage reaches the allowance. With an allowance of 30 and 20 used it is 10.
                ulong freeSpaceAvailable = (ulong)((FreeStorageAmount > OrganizationSpaceUsed.UsedSpace) ? (long)Convert.ToUInt64(Math.Ceiling(Convert.ToDouble(FreeStorageAmount - OrganizationSpaceUsed.UsedSpace))) : 0);

                if (StorageExcess > 0)
                {
                    // When pledged space exceeds twice the adjusted usage, half of that excess is
                    // added to the headroom. StorageExcess is unsigned, so the halving is integer
                    // division: an excess of 7 adds 3, giving 13 with the headroom of 10 above.
                    return Convert.ToUInt64(Math.Ceiling(Convert.ToDouble(StorageExcess/2 + freeSpaceAvailable)));
                }
                
                return freeSpaceAvailable;
            }
        }

        public long FreeStorageAmount
        {
            // The base quota plus the per-credit amount for contributing organizations times the
            // credits received, converted to a signed 64-bit value. With no credits it equals the
            // base quota.
            get { return Convert.ToInt64(FreePolicyConfigSettings.BaseQuotaWhenNotContributing + FreePolicyConfigSettings.StoragePerCreditWhenContributing * ((ulong)StorageCreditsReceived)); }
        }

        public ulong StorageExcess
        {
            // Pledged space beyond twice the adjusted usage. With 100 pledged, an adjusted usage
            // of 30 gives 40, and an adjusted usage of 50 or more gives 0.
            get { return Convert.ToUInt64(VolumePledgedSpace > (ulong)(2 * AdjustedUsedSpace) ? Math.Ceiling(Convert.ToDouble(VolumePledgedSpace - (ulong)(2 * AdjustedUsedSpace))) : 0); }
        }

        public ulong StorageOverage
        {
            // The shortfall of pledged space below twice the adjusted usage: 100 pledged against
            // 60 adjusted gives 20. When pledged space equals exactly twice the usage, both this
            // and StorageExcess are 0.
            get { return Convert.ToUInt64(VolumePledgedSpace > (ulong)(2 * AdjustedUsedSpace) ? 0 : Math.Ceiling(Convert.ToDouble((ulong)(2 * AdjustedUsedSpace) - VolumePledgedSpace))); }
        }

        /// <summary>
        /// At most one of InExcess and InOverage is true, and both are false when pledged space is
        /// exactly twice the adjusted usage.
        /// </summary>
        public bool InExcess
        {
            get { return StorageExcess != 0; }
        }

        public bool InOverage
        {
            get { return StorageOverage != 0; }
        }

        public ushort NumberOfStorageCraftDesktopLicenses { get; set; }
        public ushort NumberOfStorageCraftServerLicenses { get; set; }
        public ushort NumberOfStorageCraftSBSLicenses { get; set; }
        public ushort NumberOfNodesWithThirdPartyBundle { get; set; }

        public string TractReferrerToken { get; set; }
        public bool? CreditCardAccepted { get; set; }

        /// <summary>
        /// Reports the pledged volume space.
        /// </summary>
        public ulong StorageSpaceAvailable { get { return VolumePledgedSpace; } }
        public ulong? Quota
        {
            get
            {
                // Below the minimum contribution, the quota is the base plus credits at the
                // non-contributing rate, capped at the non-contributing maximum. Otherwise it is
                // the pledged space, capped at the maximum allowed contribution plus credits at
                // the contributing rate. For example, base 10, rate 2, cap 20, 3 credits and 5
                // pledged against a minimum of 8 give min(16, 20) = 16.
                if (FreePolicyConfigSettings != null)
                {
                    var freeSpace = FreePolicyConfigSettings.BaseQuotaWhenNotContributing;
                    var quotaWhenNotContributing = (ulong)Math.Min(FreePolicyConfigSettings.BaseQuotaWhenNotContributing + (ulong)StorageCreditsReceived * FreePolicyConfigSettings.StoragePerCreditWhenNotContributing, FreePolicyConfigSettings.MaxFreeStorageWhenNotContributing);

                    if (VolumePledgedSpace < FreePolicyConfigSettings.MinimumContributionRequired)
                        freeSpace = quotaWhenNotContributing;
                    else if (VolumePledgedSpace >= FreePolicyConfigSettings.MinimumContributionRequired)
                        freeSpace = (ulong)Math.Min(VolumePledgedSpace, FreePolicyConfigSettings.MaximumContributionAllowed + (ulong)StorageCreditsReceived * FreePolicyConfigSettings.StoragePerCreditWhenContributing);

                    return freeSpace;
                }
                else
                {
                    // Without a policy the quota is 0.
                    return 0;
                }
            }
        }
        public FreePolicyConfigSettings FreePolicyConfigSettings { get; set; }
        public int StorageCreditsReceived { get; set; }
        public bool Restricted 
        {
            get
            {
                // The getter is true when no policy is set or when pledged space is below the
                // policy's minimum contribution, and false otherwise.
                if (FreePolicyConfigSettings != null)
                {
                    if (VolumePledgedSpace < FreePolicyConfigSettings.MinimumContributionRequired)
                        return true;

                    return false; 
                }
                else
                {
                    return true;
                }
            }
            set { restricted = value; }
        }
        private bool restricted;
        private ulong maxFreeStorageWhenContributing;
        private ulong storagePerCreditWhenContributing;
        public ulong StoragePerCreditWhenContributing
        {
            // The policy's value takes precedence whenever a policy is set. The setter only
            // changes the fallback returned when FreePolicyConfigSettings is null.
            get { return FreePolicyConfigSettings != null ? FreePolicyConfigSettings.StoragePerCreditWhenContributing : storagePerCreditWhenContributing; }
            set { storagePerCreditWhenContributing = value; }
        }

        public ulong MaxFreeStorageWhenContributing
        {
            // Follows the same fallback rule, with the policy's MaximumContributionAllowed as the
            // preferred value.
            get { return FreePolicyConfigSettings != null ? FreePolicyConfigSettings.MaximumContributionAllowed : maxFreeStorageWhenContributing; }
            set { maxFreeStorageWhenContributing = value; }
        }

        public OrganizationSpaceUsed OrganizationSpaceUsed { get; set; }
        public ulong ComputedContributedSpace { get; set; }
        public ulong VolumePledgedSpace { get; set; }
        public ulong VolumePledgedSpaceInTraining { get; set; }
        public int SyncDevicesDecommissioned { get; set; }
        public int StorageDevicesSuspended { get; set; }
        public OverlayId FreeOrganizationReferrerId { get; set; }
        public ConnectionType ConnectionType { get; set; }
        public bool? HasAdvanceITSkills { get; set; }

        public DateTime RegistrationDate { get; set; }

        public string LeadSource { get; set; }
        public string ReferralInviteTo { get; set; }
        public string ReferralInviteSubject { get; set; }
        public string ReferralInviteMessage { get; set; }

        public DateTime? PurgedNodeMostRecentDate { get; set; }

        public override string ToString()
        {
            // Labels the record ServiceProvider whatever its Type, and reads User.Id, so User must
            // be set.
            return string.Format("ServiceProvider (OrganizationId={0}; AccountId={1}) ", Id.ToString(), User.Id.ToString());
        }

        public string ToStringDetail()
        {
            return string.Format("ServiceProvider (OrganizationId={0}; CompanyName={1}; PhoneNumber={2}; AddressLine1={3}; AddressLine2={4}; City={5}; State={6}; PostalCode={7}; Country={8}; AccountId = {9})",
                                 Id.ToString(), CompanyName, PhoneNumber, AddressLine1, AddressLine2, City, State, PostalCode, Country, User.Id);
        }
    }
}
