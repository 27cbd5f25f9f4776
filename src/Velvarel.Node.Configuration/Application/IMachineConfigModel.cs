/*
 * Contract for the machine configuration model that setup code reads and changes. It covers login
 * and organization or user lookup, install type and node identity, storage quota and contribution
 * space, bandwidth throttling and dataset statistics. Changes are reported through events named
 * after the data they concern. ApplySettings takes a StatusUpdate delegate for progress messages
 * and returns a bool.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using MachineType = Velvarel.Core.MachineType;

namespace Velvarel.Node.Application
{
    public interface IMachineConfigModel
    {
        event EventHandler ModelDiscoveryCompleted;
        event EventHandler NodesChanged;
        event EventHandler BandwidthThrottleChanged;
        event EventHandler BandwidthCapacityChanged;
        event EventHandler BandwidthThrottleScheduleChanged;
        event EventHandler DatasetStatsChanged;
        event EventHandler ContributionFreeSpaceChecked;
        event EventHandler SelectedStorageQuotaChanged;

        IServiceControllerService ServiceController { get; set; }
        bool IsExistingConfig { get; }
        bool IsRestrictedAccount { get; }
        bool LoggedIn { get; }
        OrganizationType LoggedInUserType { get; }
        bool IsError { get; }
        string ErrorMessage { get; }
        string NodeName { get; set; }
        string NodeLocation { get; set; }
        string NodeDescription { get; set; }
        InstallType InstallType { get; }
        bool RestoreNodeDiscovered { get; }
        FreePolicyConfigSettings FreePolicyConfigSettings { get; }
        /// <summary>
        /// Node is written in full because, inside namespace Velvarel.Node.Application, the bare
        /// name Node would bind to the namespace Velvarel.Node.
        /// </summary>
        IEnumerable<Velvarel.Control.Client.Model.Node> ExistingNodes { get; }
        IEnumerable<Folder> Folders { get; }
        IEnumerable<Customer> Customers { get; }
        Customer SelectedCustomer { get; set; }
        ModelObjectAction SelectedCustomerAction { get; set; }
        MachineType MachineType { get; }
        NodeSettings NodeSettings { get; }
        NodeTypes NodeTypes { get; }
        /// <summary>
        /// This is settable, unlike NodeTypes and ExistingNodeTypes, and as a flags value it can
        /// hold Sync, Storage or both.
        /// </summary>
        NodeTypes NodeTypesDesired { get; set; }
        NodeTypes ExistingNodeTypes { get; }
        long SelectedStorageQuota { get; set; }
        long CommittedStorageQuota { get; }
        ThrottleConstants ThrottleConstants { get; }
        bool IsContributionFreeSpaceChecked { get; set; }
        long ContributionVolumeFreeSpace { get; }
        long ContributedSpace { get; }
        Uri CloudAddress { get; }
        bool CanContribute { get; set; }
        IPEndPoint CurrentIPEndPoint { get; }
        /// <summary>
        /// The dataset size and rate are doubles, but the free quota is a long, so callers convert
        /// between them.
        /// </summary>
        double DatasetTotalSize { get;set; }
        double DatasetRateOfChange { get; set; }
        long DatasetSizeFreeQuota { get; set; }
        int PledgeTickInterval { get; set; }

        bool LogIn(string userName, string password);
        Organization CreateOrRetrieveOrganization(string userName);
        Organization ActivateUser(Organization sourceOrg);
        User RetrieveUser(string userName);
        /// <summary>
        /// This overload looks up the user by OverlayId rather than by user name.
        /// </summary>
        User RetrieveUser(OverlayId userId);
        bool ApplySettings(StatusUpdate statusUpdateHandler);
        Folder GetCloudFolder(SyncFolderMapping fm);
        void MarkCloudFolderForDeletion(ulong folderToDelete);
        /// <summary>
        /// nodeId is nullable, so a caller can set an install type without naming a node. The bool
        /// result reports the outcome.
        /// </summary>
        bool SetInstallType(InstallType installType, OverlayId? nodeId);
        void SetUserId(OverlayId userId);
        NodeConnectivityTestResult TestPortForwarding(IPEndPoint endPoint);
        /// <summary>
        /// Both rates are returned through out parameters, computed from the byte count given.
        /// </summary>
        void GetThrottleRates(long bytesContributed, out long uploadBitRate, out long downloadBitRate);
        void CheckContributionVolumeFreeSpace();
        void OnBandwidthThrottleChanged();
        void OnBandwidthCapacityChanged();
        void OnBandwidthThrottleScheduleChanged();
    }
}
