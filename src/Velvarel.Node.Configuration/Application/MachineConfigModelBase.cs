/*
 * Holds the wizard state that all implementations share: page choices, node details and a set of
 * change events. Subclasses supply login, cloud calls, saving and the other abstract members. Node
 * name, location and description read and write straight through Node, and the dataset figures go
 * through NodeSettings, so a subclass must assign both before those properties are used.
 * NodeTypesDesired and SelectedStorageQuota raise their events only when the value actually
 * changes, while the dataset setters raise on every assignment. Subclasses call the protected
 * helpers to snapshot and prune folder mappings; unmapped cloud folders are marked for deletion
 * through MarkCloudFolderForDeletion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using MachineType = Velvarel.Core.MachineType;

namespace Velvarel.Node.Application
{
	/// <summary>
	/// What the wizard's model keeps whatever the cloud and node.config it talks to: the choices made on the pages and their change events.
	/// </summary>
	public abstract class MachineConfigModelBase : IMachineConfigModel
	{
		/// <summary>
		/// MarkCloudFolderForDeletion keeps this list free of duplicates; subclasses read it
		/// through CloudFoldersToDelete.
		/// </summary>
		private readonly List<ulong> cloudFoldersToDelete = new List<ulong>();
		private List<SyncFolderMapping> originalFolderMappings;
		private NodeTypes nodeTypesDesired;
		private long selectedStorageQuota;

		/// <summary>
		/// Every event is raised through Raise with this model as sender and empty arguments.
		/// ModelDiscoveryCompleted and ContributionFreeSpaceChecked are raised only from the
		/// protected On methods that subclasses call.
		/// </summary>
		public event EventHandler ModelDiscoveryCompleted;
		public event EventHandler NodesChanged;
		public event EventHandler BandwidthThrottleChanged;
		public event EventHandler BandwidthCapacityChanged;
		public event EventHandler BandwidthThrottleScheduleChanged;
		public event EventHandler DatasetStatsChanged;
		public event EventHandler ContributionFreeSpaceChecked;
		public event EventHandler SelectedStorageQuotaChanged;

		public IServiceControllerService ServiceController { get; set; }
		public bool IsExistingConfig { get; protected set; }
		public bool IsRestrictedAccount { get; protected set; }
		public bool LoggedIn { get; protected set; }
		public OrganizationType LoggedInUserType { get; protected set; }
		public bool IsError { get; protected set; }
		public string ErrorMessage { get; protected set; }
		public InstallType InstallType { get; protected set; }
		public bool RestoreNodeDiscovered { get; protected set; }
		public FreePolicyConfigSettings FreePolicyConfigSettings { get; protected set; }
		public IEnumerable<Velvarel.Control.Client.Model.Node> ExistingNodes { get; protected set; }
		public IEnumerable<Folder> Folders { get; protected set; }
		public IEnumerable<Customer> Customers { get; protected set; }
		public Customer SelectedCustomer { get; set; }
		public ModelObjectAction SelectedCustomerAction { get; set; }
		public MachineType MachineType { get; protected set; }
		public NodeSettings NodeSettings { get; protected set; }
		public NodeTypes ExistingNodeTypes { get; protected set; }
		public ThrottleConstants ThrottleConstants { get; set; }
		public bool IsContributionFreeSpaceChecked { get; set; }
		public long ContributionVolumeFreeSpace { get; protected set; }
		public Uri CloudAddress { get; protected set; }
		public bool CanContribute { get; set; }
		public IPEndPoint CurrentIPEndPoint { get; protected set; }
		public long DatasetSizeFreeQuota { get; set; }
		public int PledgeTickInterval { get; set; }

		public abstract long CommittedStorageQuota { get; }
		public abstract long ContributedSpace { get; }

		/// <summary>
		/// The node as cloud control knows it, with the changes the wizard will send.
		/// </summary>
		protected Velvarel.Control.Client.Model.Node Node { get; set; }

		/// <summary>
		/// Folders owned by this node that were unmapped and are to be deleted from the cloud when the settings are applied.
		/// </summary>
		protected IEnumerable<ulong> CloudFoldersToDelete
		{
			// This returns the live list typed as an enumerable, so it reflects marks made later.
			get { return cloudFoldersToDelete; }
		}

		/// <summary>
		/// Reading or setting these three properties before a subclass assigns Node throws
		/// NullReferenceException.
		/// </summary>
		public string NodeName
		{
			get { return Node.Name; }
			set { Node.Name = value; }
		}

		public string NodeLocation
		{
			get { return Node.LocationDescription; }
			set { Node.LocationDescription = value; }
		}

		public string NodeDescription
		{
			get { return Node.Description; }
			set { Node.Description = value; }
		}

		/// <summary>
		/// The kinds of node this machine is being configured as.
		/// </summary>
		public NodeTypes NodeTypes
		{
			// This is the same value as NodeTypesDesired, offered read-only.
			get { return NodeTypesDesired; }
		}

		public NodeTypes NodeTypesDesired
		{
			get
			{
				return nodeTypesDesired;
			}

			set
			{
				// Assigning the current value raises nothing, so a handler that sets the same
				// value again does not raise the event again.
				if (nodeTypesDesired != value)
				{
					nodeTypesDesired = value;
					Raise(NodesChanged);
				}
			}
		}

		public long SelectedStorageQuota
		{
			get
			{
				return selectedStorageQuota;
			}

			set
			{
				// Only a changed quota raises SelectedStorageQuotaChanged.
				if (selectedStorageQuota != value)
				{
					selectedStorageQuota = value;
					Raise(SelectedStorageQuotaChanged);
				}
			}
		}

		public double DatasetTotalSize
		{
			get { return NodeSettings.Sync.DatasetTotalSize; }
			// There is no equality check here, so every assignment raises DatasetStatsChanged,
			// even when the value is unchanged.
			set { NodeSettings.Sync.DatasetTotalSize = value; Raise(DatasetStatsChanged); }
		}

		public double DatasetRateOfChange
		{
			get { return NodeSettings.Sync.DatasetRateOfChange; }
			set { NodeSettings.Sync.DatasetRateOfChange = value; Raise(DatasetStatsChanged); }
		}

		public abstract bool LogIn(string userName, string password);
		public abstract Organization CreateOrRetrieveOrganization(string userName);
		public abstract Organization ActivateUser(Organization sourceOrg);
		public abstract User RetrieveUser(string userName);
		public abstract User RetrieveUser(OverlayId userId);
		public abstract bool ApplySettings(StatusUpdate statusUpdateHandler);
		public abstract Folder GetCloudFolder(SyncFolderMapping fm);
		public abstract bool SetInstallType(InstallType installType, OverlayId? nodeId);
		public abstract NodeConnectivityTestResult TestPortForwarding(IPEndPoint endPoint);
		public abstract void CheckContributionVolumeFreeSpace();

		public void MarkCloudFolderForDeletion(ulong folderToDelete)
		{
			// The list is searched linearly, so each folder id is held only once however often it
			// is marked.
			if (!cloudFoldersToDelete.Contains(folderToDelete))
			{
				cloudFoldersToDelete.Add(folderToDelete);
			}
		}

		public void SetUserId(OverlayId userId)
		{
			// The id is stored in its string form in the settings cache.
			NodeSettings.UserIdCache = userId.ToString();
		}

		public void GetThrottleRates(long bytesContributed, out long uploadBitRate, out long downloadBitRate)
		{
			// Both rates stay 0 until ThrottleConstants is set.
			uploadBitRate = 0;
			downloadBitRate = 0;
			if (ThrottleConstants != null)
			{
				// The rates come from the contributed bytes, together with the minimum bit rate
				// and the bit rate per contributed byte from ThrottleConstants.
				var rates = ThrottleRates.GetThrottleRates(bytesContributed, ThrottleConstants.MinimumBitRate, ThrottleConstants.BpsPerContributionByte);
				uploadBitRate = rates.UploadBitRate;
				downloadBitRate = rates.DownloadBitRate;
			}
		}

		public void OnBandwidthThrottleChanged()
		{
			Raise(BandwidthThrottleChanged);
		}

		public void OnBandwidthCapacityChanged()
		{
			Raise(BandwidthCapacityChanged);
		}

		public void OnBandwidthThrottleScheduleChanged()
		{
			Raise(BandwidthThrottleScheduleChanged);
		}

		/// <summary>
		/// Writes the settings to node.config.
		/// </summary>
		protected abstract void Save();

		protected void OnModelDiscoveryCompleted()
		{
			Raise(ModelDiscoveryCompleted);
		}

		protected void OnContributionFreeSpaceChecked()
		{
			Raise(ContributionFreeSpaceChecked);
		}

		/// <summary>
		/// Keeps a copy of the folder mappings as node.config held them before the wizard changes them.
		/// </summary>
		protected void SaveOriginalFolderMappingInfo()
		{
			// Each mapping is copied field by field into a new object, so later edits to the live
			// mappings leave this snapshot unchanged.
			originalFolderMappings = NodeSettings.Sync.FolderMappings.Cast<SyncFolderMapping>()
				.Select(fm => new SyncFolderMapping { RemoteFolderId = fm.RemoteFolderId, RemoteFolderName = fm.RemoteFolderName, LocalPath = fm.LocalPath, Direction = fm.Direction })
				.ToList();
		}

		/// <summary>
		/// Drops the mappings of cloud folders that have no local folder.
		/// </summary>
		protected void RemoveEmptyFolderMappings(string cloudFolderNoLocalMapping)
		{
			var folderMappings = NodeSettings.Sync.FolderMappings;
			// The matches are gathered into a list first, so the collection is not changed while
			// it is being enumerated.
			var emptyMappings = folderMappings.Cast<SyncFolderMapping>()
				.Where(fm => !ViewModelUtils.IsFolderMappedLocally(fm.LocalPath, cloudFolderNoLocalMapping))
				.ToList();
			foreach (var fm in emptyMappings)
			{
				// Each mapping is removed at the index of the same instance, which the list built
				// above took from this collection.
				folderMappings.RemoveAt(folderMappings.IndexOf(fm));
			}
		}

		private void Raise(EventHandler handler)
		{
			// The handler is null when nobody has subscribed, and calling it then would throw.
			if (handler != null)
			{
				// Handlers run on the caller's thread and finish before the setter or On method
				// that raised them returns.
				handler(this, EventArgs.Empty);
			}
		}
	}
}
