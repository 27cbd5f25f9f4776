/*
 * Adapts a node API object to IMachineConfigModel. Only a few members do work: NodeSettings,
 * NodeTypesDesired, DatasetTotalSize and ContributionVolumeFreeSpace go through the wrapped node,
 * and GetThrottleRates computes rates from ThrottleConstants. Several plain properties just hold
 * caller-set values. Most other members throw NotSupportedException whenever called, so code using
 * this model through the interface must stay with the supported members. The On methods raise
 * their events through a null-checked local copy of the handler.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Velvarel.Core;
using Velvarel.Control.Client.Model;
using Velvarel.Node.Application;

namespace Velvarel.Node.Web.Models
{
    public class MachineConfigModel : IMachineConfigModel
    {
        /// <summary>
        /// Set once in the constructor. Every node-backed member reads through it, so a null node
        /// makes those members throw.
        /// </summary>
        private Velvarel.Node.Api.Node apiNode;
        
        public event EventHandler ModelDiscoveryCompleted;        
        public event EventHandler NodesChanged;
        public event EventHandler BandwidthThrottleChanged;
        public event EventHandler BandwidthCapacityChanged;
        public event EventHandler BandwidthThrottleScheduleChanged;
        public event EventHandler DatasetStatsChanged;
        public event EventHandler ContributionFreeSpaceChecked;
        public event EventHandler SelectedStorageQuotaChanged;

        public MachineConfigModel(Velvarel.Node.Api.Node node)
        {
            apiNode = node;
            // PledgeTickInterval starts at 5 and keeps any value a caller sets later.
            PledgeTickInterval = 5;
        }

        /// <summary>
        /// Throws NotSupportedException on both get and set, like every other member whose body
        /// only throws.
        /// </summary>
        public IServiceControllerService ServiceController
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public bool IsExistingConfig { get { throw new NotSupportedException(); } }
        /// <summary>
        /// IsRestrictedAccount, FreePolicyConfigSettings, SelectedStorageQuota and
        /// ThrottleConstants only store values; setting them raises no event.
        /// </summary>
        public bool IsRestrictedAccount { get; set; }
        public bool LoggedIn { get { throw new NotSupportedException(); } }
        public OrganizationType LoggedInUserType { get { throw new NotSupportedException(); } }
        public bool IsError { get { throw new NotSupportedException(); } }
        public string ErrorMessage { get { throw new NotSupportedException(); } }

        public string NodeName
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public string NodeLocation
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public string NodeDescription
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public InstallType InstallType { get { throw new NotSupportedException(); } }
        public bool RestoreNodeDiscovered { get { throw new NotSupportedException(); } }
        public FreePolicyConfigSettings FreePolicyConfigSettings { get; set; }            
        public IEnumerable<Velvarel.Control.Client.Model.Node> ExistingNodes { get { throw new NotSupportedException(); } }
        public IEnumerable<Folder> Folders { get { throw new NotSupportedException(); } }
        public IEnumerable<Customer> Customers { get { throw new NotSupportedException(); } }

        public Customer SelectedCustomer
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public ModelObjectAction SelectedCustomerAction
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public MachineType MachineType { get { throw new NotSupportedException(); } }
        public NodeSettings NodeSettings { get { return apiNode.NodeSettings; } }
        public NodeTypes NodeTypes { get { throw new NotSupportedException(); } }

        public NodeTypes NodeTypesDesired
        {
            get 
            { 
                // Builds flags from the two services. Contribution alone gives Contribute, both
                // give Contribute | Sync, and neither gives None. The setter throws, so the
                // desired types change only through the services themselves.
                var nodeTypes = NodeTypes.None;
                if (apiNode.ContributionService.Enabled)
                {
                    nodeTypes |= NodeTypes.Contribute;
                }
                if (apiNode.SyncService.Enabled)
                {
                    nodeTypes |= NodeTypes.Sync;
                }
                return nodeTypes;
            }
            set { throw new NotSupportedException(); }
        }

        public NodeTypes ExistingNodeTypes { get { throw new NotSupportedException(); } }
        public long SelectedStorageQuota { get; set; }
        public long CommittedStorageQuota { get { throw new NotSupportedException(); } }
        public ThrottleConstants ThrottleConstants { get; set; }

        public bool IsContributionFreeSpaceChecked
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public Uri CloudAddress { get; internal set; }

        public long ContributionVolumeFreeSpace
        {
            get
            {
                // Gets this user's free space on the volume of the fragment store path. A
                // non-fatal failure, including one while reading the settings, returns 0, so 0
                // means either no space or a failed lookup.
                try
                {
                    return PathInfo.FreeSpaceForThisUser(NodeSettings.Contribution.FragmentStorePath);
                }
                catch (Exception ex)
                {
                    if (ExceptionUtil.IsFatal(ex))
                    {
                        // Exceptions that ExceptionUtil.IsFatal flags are rethrown with a bare
                        // throw, which keeps their original stack trace.
                        throw;
                    }

                    return 0;
                }
            }
        }

        public long ContributedSpace { get { throw new NotSupportedException(); } }

        public bool CanContribute
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public IPEndPoint CurrentIPEndPoint { get { throw new NotSupportedException(); } }

        public double DatasetTotalSize
        {
            // Nothing is stored locally; both accessors go through apiNode.NodeSettings.Sync.
            get { return apiNode.NodeSettings.Sync.DatasetTotalSize; }
            set { apiNode.NodeSettings.Sync.DatasetTotalSize = value; }
        }

        public double DatasetRateOfChange
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        private long datasetSizeFreeQuota;
        /// <summary>
        /// Plain backing field, with no validation and no change event.
        /// </summary>
        public long DatasetSizeFreeQuota
        {
            get { return datasetSizeFreeQuota; }
            set { datasetSizeFreeQuota = value; }
        }

        public int PledgeTickInterval { get; set; }

        public bool LogIn( string userName, string password )
        {
            throw new NotSupportedException();
        }

        public Organization CreateOrRetrieveOrganization(string userName)
        {
            throw new NotSupportedException();
        }

        public Organization RetrieveOrganization(OverlayId userId)
        {
            throw new NotSupportedException();
        }

        public Organization ActivateUser(Organization sourceOrg)
        {
            throw new NotSupportedException();
        }

        public User RetrieveUser(string userName)
        {
            throw new NotSupportedException();
        }

        public User RetrieveUser(OverlayId userId)
        {
            throw new NotSupportedException();
        }

        public bool ApplySettings(StatusUpdate statusUpdateHandler)
        {
            throw new NotSupportedException();
        }

        public Folder GetCloudFolder(SyncFolderMapping fm)
        {
            throw new NotSupportedException();
        }

        public void MarkCloudFolderForDeletion(ulong folderToDelete)
        {
            throw new NotSupportedException();
        }

        public bool SetInstallType(InstallType installType, OverlayId? nodeId)
        {
            throw new NotSupportedException();
        }

        public void SetUserId(OverlayId userId)
        {
            throw new NotSupportedException();
        }

        public NodeConnectivityTestResult TestPortForwarding(IPEndPoint endPoint)
        {
            throw new NotSupportedException();
        }

        public void GetThrottleRates(long bytesContributed, out long uploadBitRate, out long downloadBitRate)
        {
            // Both outputs are zeroed first, so without ThrottleConstants the caller gets 0 for
            // upload and download.
            uploadBitRate = 0;
            downloadBitRate = 0;

            if (ThrottleConstants != null)
            {
                // The contributed byte count, minimum bit rate and bits per second per contributed
                // byte go to ThrottleRates.GetThrottleRates, whose result fills both outputs.
                var throttleRates = ThrottleRates.GetThrottleRates(bytesContributed,
                                                                   ThrottleConstants.MinimumBitRate,
                                                                   ThrottleConstants.BpsPerContributionByte);

                uploadBitRate = throttleRates.UploadBitRate;
                downloadBitRate = throttleRates.DownloadBitRate;
            }
        }


        public void CheckContributionVolumeFreeSpace()
        {
            // Free space is read instead through ContributionVolumeFreeSpace, which needs no prior
            // check.
            throw new NotSupportedException();
        }

        /// <summary>
        /// This and the next two raise methods are public, so code outside the class can announce
        /// bandwidth changes; the rest are protected or private.
        /// </summary>
        public void OnBandwidthThrottleChanged()
        {
            // Copying the delegate to a local before the null check prevents a
            // NullReferenceException if the last handler is removed on another thread between the
            // check and the call. Every raise method here follows this pattern.
            EventHandler eh = BandwidthThrottleChanged;
            if (eh != null)
            {
                eh(this, EventArgs.Empty);
            }
        }

        public void OnBandwidthCapacityChanged()
        {
            EventHandler eh = BandwidthCapacityChanged;
            if (eh != null)
            {
                eh(this, EventArgs.Empty);
            }
        }

        public void OnBandwidthThrottleScheduleChanged()
        {
            EventHandler eh = BandwidthThrottleScheduleChanged;
            if (eh != null)
            {
                eh(this, EventArgs.Empty);
            }
        }

        protected void OnModelDiscoveryCompleted()
        {
            EventHandler eh = ModelDiscoveryCompleted;

            if (eh != null)
            {
                eh(this, EventArgs.Empty);
            }
        }

        protected void OnContributionFreeSpaceChecked()
        {
            EventHandler eh = ContributionFreeSpaceChecked;
            if (eh != null)
            {
                // Handlers of ContributionFreeSpaceChecked receive null as the event args rather
                // than EventArgs.Empty, so they must not dereference it.
                eh(this, null);
            }
        }

        protected void OnDatasetStatsChanged()
        {
            EventHandler eh = DatasetStatsChanged;
            if (eh != null)
            {
                eh(this, EventArgs.Empty);
            }
        }

        private void OnNodeTypeChanged()
        {
            EventHandler eh = NodesChanged;
            if (eh != null)
            {
                eh(this, EventArgs.Empty);
            }
        }

        private void OnSelectedStorageQuotaChanged()
        {
            EventHandler eh = SelectedStorageQuotaChanged;
            if (eh != null)
            {
                eh(this, EventArgs.Empty);
            }
        }
    }
}
