/*
 * Exposes the node's sync settings and keeps its cloud folder records in step with the locally
 * configured folder mappings. SyncService reads and writes schedule and bandwidth settings
 * straight through to SyncSettings, filling zero bandwidth values with defaults derived from the
 * node's capacity. Changing the enabled flag or the folder mappings raises CloudSettingsChanged.
 * ReloadFolders pulls this node's cloud folders and prunes or relinks mappings. ApplySettings,
 * gated by that flag, pushes mappings out by deleting, creating and renaming folders and by
 * granting or revoking this node's permissions. Live metrics come from a separate sync process
 * through one static .NET Remoting proxy shared by all instances.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using Velvarel.Control.Client;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Node.Config;
using log4net;
using System.Collections.Generic;
using System.Collections;
using System.Xml.Linq;
using System.Runtime.Remoting;
using Velvarel.Node.Sync;
using Model = Velvarel.Control.Client.Model;

namespace Velvarel.Node.Api
{
	/// <summary>
	/// Serializable so an instance can travel by value over .NET Remoting from the sync process;
	/// the totals below are computed on each read from FolderMetrics rather than stored.
	/// </summary>
	[Serializable]
	public class SyncServiceMetrics
	{
		public SyncServiceMetrics()
		{
			FolderMetrics = new List<SyncFolderMetrics>();
			ServiceStartTime = DateTime.UtcNow;
		}

		public int NumberOfSyncingFolders { get; internal set; }

		public long TotalSizeOfSyncingFiles 
		{
			get
			{
				return FolderMetrics.Sum(f => f.SizeOfCommittedFiles);
			}
		}

		public int NumberOfSyncingFiles { get; internal set; }

		public int TotalNumberOfSyncingFiles
		{
			get
			{
				return FolderMetrics.Sum(f => f.NumberOfCommittedFiles);
			}
		}

		public DateTime? LastHeartbeat
		{
			get
			{
				// Latest LastReported among the folders, or null when no folder has reported yet;
				// Max would throw on an empty list, hence the count check.
				return FolderMetrics.Count == 0 ? (DateTime?) null : FolderMetrics.Max(f => f.LastReported);
			}
		}

		public List<SyncFolderMetrics> FolderMetrics { get; private set; }

		public int DailyRateOfChange { get { return 0; } }

		public TimeSpan EstimatedSyncTime { get { return new TimeSpan(); } }

		public DateTime ServiceStartTime { get; private set; }
	}

	/// <summary>
	/// Per-folder counters for the current sync batch, serializable for the same remoting transfer
	/// as SyncServiceMetrics.
	/// </summary>
	[Serializable]
	public class SyncFolderMetrics
	{
		public SyncFolderMetrics()
		{
			FilesInProgress = new List<FileInProgress>();
		}

		public string RemoteFolderName { get; internal set; }

		public string LocalFolderName { get; internal set; }

		/// <summary>
		/// Derived from the batch counters: for example, a batch of 50 with 20 completed gives 30
		/// pending.
		/// </summary>
		public int NumberOfFilesPending { get { return CurrentFileSyncBatchSize - CurrentFileSyncBatchCompleted; } }

		public int CurrentFileSyncBatchSize { get; internal set; }

		public int CurrentFileSyncBatchCompleted { get; internal set; }

		public long SizeOfCommittedFiles { get; internal set; }

		public int NumberOfCommittedFiles { get; internal set; }

		public string Errors { get; internal set; }

		public List<FileInProgress> FilesInProgress { get; set; }

		public SyncStatus SyncStatus { get; set; }

		public DateTime LastReported { get; internal set; }

		internal string FolderId { get; set; }
	}

	public class SyncService : Service
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(SyncService));
		private readonly Node node;
		private readonly SyncSettings syncSettings;
		/// <summary>
		/// The lock ensures only one proxy is created even when several SyncService instances are
		/// constructed at once; every instance then shares it.
		/// </summary>
		private static readonly object metricsInitLock = new object();
		private static ISyncClientMetrics syncClientMetrics = null;

		public SyncService(Node node, SyncSettings syncSettings)
		{
			this.node = node;
			this.syncSettings = syncSettings;
			lock (metricsInitLock)
			{
				if (syncClientMetrics == null)
				{
					// Activator.GetObject only builds a proxy for the IPC endpoint and does not
					// contact it, so a sync host that is not running shows up later as an
					// exception in GetSyncMetrics.
					syncClientMetrics = (ISyncClientMetrics)Activator.GetObject(typeof(ISyncClientMetrics), "ipc://velvarel-sync/SyncHost");
				}
			}
		}

		public bool Enabled
		{
			get { return syncSettings.Enabled; }
			set
			{
				// Only a real change marks the cloud settings dirty, so reassigning the current
				// value causes no work in ApplySettings.
				if (syncSettings.Enabled != value)
				{
					syncSettings.Enabled = value;
					CloudSettingsChanged = true;
				}
			}
		}

		/// <summary>
		/// Unlike Enabled and the folder methods, the schedule and bandwidth setters write through
		/// without raising CloudSettingsChanged.
		/// </summary>
		public ThrottleDayOfWeek BusinessDays
		{
			get { return syncSettings.BusinessDays; }
			set { syncSettings.BusinessDays = value; }
		}

		public DateTime BusinessHourStartTime
		{
			get { return syncSettings.BusinessHourStartTime; }
			set { syncSettings.BusinessHourStartTime = value; }
		}

		public DateTime BusinessHoursEndTime
		{
			get { return syncSettings.BusinessHoursEndTime; }
			set { syncSettings.BusinessHoursEndTime = value; }
		}

		public int BusinessHoursUploadBandwidth
		{
			get
			{
				// Zero means not configured: a default is computed, stored back into the settings
				// and returned on later reads. If the capacity is zero the result is zero again
				// and is recomputed on the next read.
				if (syncSettings.BusinessHoursBandwidth == 0)
				{
					var maxBandwidth = (int) (node.UploadBandwidthCapacity*SyncSettings.CapacityThrottleBuffer);
					// The default fraction is raised to at least 768 and then capped by the
					// throttle buffer, so the cap wins: with a cap of 500 and a rounded default of
					// 300, the floor lifts it to 768 and Min brings it back to 500.
					var desiredBandwidth = Math.Max((int)Math.Round(node.UploadBandwidthCapacity * SyncSettings.UploadCapacityThrottleDefaultBuffer), 768);
					syncSettings.BusinessHoursBandwidth = Math.Min(desiredBandwidth, maxBandwidth);
				}

				return syncSettings.BusinessHoursBandwidth;
			}
			set
			{
				var maxBandwidth = (int)(node.UploadBandwidthCapacity * SyncSettings.CapacityThrottleBuffer);
				// The setter enforces only the upper bound; storing 0 makes the getter fall back
				// to the computed default.
				var desiredBandwidth = Math.Min(value, maxBandwidth);
				syncSettings.BusinessHoursBandwidth = desiredBandwidth;
			}
		}

		public int BusinessHoursDownloadBandwidth
		{
			get
			{
				if (syncSettings.BusinessHoursDownloadBandwidth == 0)
				{
					var maxBandwidth = (int)(node.DownloadBandwidthCapacity * SyncSettings.CapacityThrottleBuffer);
					// Same floor-then-cap default as the upload side, using the download capacity
					// and its own default fraction.
					var desiredBandwidth = Math.Max((int)Math.Round(node.DownloadBandwidthCapacity * SyncSettings.DownloadCapacityThrottleDefaultBuffer), 768);
					syncSettings.BusinessHoursDownloadBandwidth = Math.Min(desiredBandwidth, maxBandwidth);
				}

				return syncSettings.BusinessHoursDownloadBandwidth;
			}
			set
			{
				var maxBandwidth = (int)(node.DownloadBandwidthCapacity * SyncSettings.CapacityThrottleBuffer);
				var desiredBandwidth = Math.Min(value, maxBandwidth);
				syncSettings.BusinessHoursDownloadBandwidth = desiredBandwidth;
			}
		}

		public int OffHoursUploadBandwidth 
		{
			get
			{
				if (syncSettings.OffHoursBandwidth == 0)
				{
					var maxBandwidth = (int)(node.UploadBandwidthCapacity * SyncSettings.CapacityThrottleBuffer);
					// Taking Max and then Min against the same maxBandwidth always yields
					// maxBandwidth, so the off-hours default is the full capped capacity.
					var desiredBandwidth = Math.Max(maxBandwidth, 768);
					syncSettings.OffHoursBandwidth = Math.Min(desiredBandwidth, maxBandwidth);
				}

				return syncSettings.OffHoursBandwidth;
			}
			set
			{
				var maxBandwidth = (int)(node.UploadBandwidthCapacity * SyncSettings.CapacityThrottleBuffer);
				var desiredBandwidth = Math.Min(value, maxBandwidth);
				syncSettings.OffHoursBandwidth = desiredBandwidth;
			}
		}

		public int OffHoursDownloadBandwidth
		{
			get
			{
				if (syncSettings.OffHoursDownloadBandwidth == 0)
				{
					var maxBandwidth = (int)(node.DownloadBandwidthCapacity * SyncSettings.CapacityThrottleBuffer);
					// As on the upload side, the off-hours download default reduces to the capped
					// download capacity.
					var desiredBandwidth = Math.Max(maxBandwidth, 768);
					syncSettings.OffHoursDownloadBandwidth = Math.Min(desiredBandwidth, maxBandwidth);
				}

				return syncSettings.OffHoursDownloadBandwidth;
			}
			set
			{
				var maxBandwidth = (int)(node.DownloadBandwidthCapacity * SyncSettings.CapacityThrottleBuffer);
				var desiredBandwidth = Math.Min(value, maxBandwidth);
				syncSettings.OffHoursDownloadBandwidth = desiredBandwidth;
			}
		}

		/// <summary>
		/// OfType skips any entries in the collection that are not SyncFolderMapping.
		/// </summary>
		public IEnumerable<SyncFolderMapping> FolderMappings { get { return syncSettings.FolderMappings.OfType<SyncFolderMapping>(); } }

		/// <summary>
		/// Dirty flag raised by Enabled and by adding or deleting mappings; while it is false,
		/// ApplySettings does no cloud work.
		/// </summary>
		internal bool CloudSettingsChanged { get; set; }

		private Model.Node CloudNode { get { return node.CloudNode; } }

		private SyncNode CloudSyncNode { get { return node.CloudSyncNode; } }

		public SyncServiceMetrics GetSyncMetrics()
		{
			try
			{
				// Reading this property goes over IPC to the sync host. Any failure, such as the
				// host not running, is logged at debug level and yields null, so callers must
				// handle null.
				return syncClientMetrics.SyncMetrics;
			}
			catch (Exception ex)
			{
				log.DebugFormat("Could not get sync metrics. {0}", ex.Message);
				return null;
			}
		}

		public void AddFolder(SyncFolderMapping folder)
		{
			CloudSettingsChanged = true;
			syncSettings.FolderMappings.Add(folder);
		}

		public void UpdateFolder(ulong folderId, SyncFolderMapping updatedFolder)
		{
			// Replacement is a delete followed by an add, so the updated mapping moves to the end
			// of the collection. If folderId is unknown, DeleteFolder throws and nothing is added.
			DeleteFolder(folderId);
			AddFolder(updatedFolder);
		}

		public void DeleteFolder(ulong folderId)
		{
			// The flag is raised before the lookup, so it stays set even when the missing-mapping
			// exception follows.
			CloudSettingsChanged = true;
			var mapping = FindMapping(folderId);

			if (mapping == null) throw new Exception("Mapping not found to delete");

			syncSettings.FolderMappings.RemoveAt(syncSettings.FolderMappings.IndexOf(mapping));
		}

		public void ReloadFolders(CloudControlClient cloudClient)
		{
			// Refreshes the cached list of folders attached to this node; ApplySettings and
			// IsFolderOwnedByThisNode later read this list.
			CloudSyncNode.Folders = cloudClient.EndListFolders(cloudClient.BeginListFolders(node.NodeId, null, null)).ToList();

			// Must run before the loop: it resolves legacy ids for mappings that are not yet
			// linked, so those mappings are relinked instead of dropped.
			var folderIdLookupByLegacyFolderId = PopulateLegacyFolderMapping(cloudClient, syncSettings.FolderMappings);

			// Iterates a snapshot so mappings can be removed from the live collection inside the
			// loop.
			foreach (SyncFolderMapping mapping in syncSettings.FolderMappings.OfType<SyncFolderMapping>().ToList())
			{
				// SingleOrDefault throws if the cloud returns two folders with the same Id.
				var updatedSyncFolder = CloudSyncNode.Folders.SingleOrDefault(f => f.Id == mapping.RemoteFolderId);

				if (updatedSyncFolder == null)
				{
					bool doRemoveMapping = true;
					ulong folderId;

					// A mapping with no cloud match is kept only when it has a legacy id, has no
					// current id and the lookup resolved it. Any other unmatched mapping is
					// removed, including a new one with RemoteFolderId 0 and no legacy id.
					if (mapping.RemoteFolderLegacyId != default(OverlayId)
						&& mapping.RemoteFolderId == 0
						&& folderIdLookupByLegacyFolderId.TryGetValue(mapping.RemoteFolderLegacyId, out folderId))
					{
						mapping.RemoteFolderId = folderId;
						doRemoveMapping = false;
					}

					if (doRemoveMapping)
					{
						syncSettings.FolderMappings.RemoveAt(syncSettings.FolderMappings.IndexOf(mapping));
					}
				}
			}
		}

		public bool ApplySettings(CloudControlClient cloudClient)
		{
			// Nothing changed locally, so the cloud is not queried and success is reported.
			if (!CloudSettingsChanged)
			{
				return true;
			}

			// Two lists are fetched: all folders with no node filter, used to find shared folders
			// owned elsewhere, and the folders attached to this node, which also refreshes the
			// cache.
			IList<Folder> allFolders = cloudClient.EndListFolders(cloudClient.BeginListFolders(null, null, null));
			CloudSyncNode.Folders = cloudClient.EndListFolders(cloudClient.BeginListFolders(node.NodeId, null, null)).ToList();

			// The first pass clears cloud state that no mapping refers to any more: an owned
			// folder is deleted outright, while a shared one only loses this node's permission.
			foreach (var syncFolder in CloudSyncNode.Folders)
			{
				var matchingMapping = FindMapping(syncFolder.Id);
				// This test is false only when FindMapping returned null.
				if (matchingMapping is SyncFolderMapping == false)
				{
					if (syncFolder.OwnerNodeId == node.NodeId)
					{
						cloudClient.EndDeleteFolder(cloudClient.BeginDeleteFolder(syncFolder.Id, node.NodeId, null, null)); // if owner and no mapping, destroy the synced folder
					}
					else
					{
						RemoveSharingPermissions(cloudClient, syncFolder);
					}
				}
			}

			// The second pass pushes each mapping to the cloud, again over a snapshot so mappings
			// can be removed during iteration. Folders created here are not appended to
			// CloudSyncNode.Folders.
			foreach (SyncFolderMapping mapping in syncSettings.FolderMappings.OfType<SyncFolderMapping>().ToList())
			{
				var matchingSyncFolder = CloudSyncNode.Folders.SingleOrDefault(m => m.Id == mapping.RemoteFolderId);

				if (matchingSyncFolder == null)
				{
					// Id 0 marks a mapping never created in the cloud: a folder is created under
					// this node, and its returned Id is written back into the mapping.
					if (mapping.RemoteFolderId == 0)
					{
						var newFolder = new Folder {Name = mapping.RemoteFolderName};
						var returnValue = cloudClient.EndCreateFolder(cloudClient.BeginCreateFolder(newFolder, node.NodeId, null, null));
						mapping.RemoteFolderId = returnValue.Id;
					}
					else
					{
						// An id not attached to this node is looked up among all folders. If it no
						// longer exists the mapping is dropped; if another node owns it, this node
						// is granted access. A folder found here that this node owns is left
						// unchanged.
						var matchingFolder = allFolders.SingleOrDefault(m => m.Id == mapping.RemoteFolderId);
						if (matchingFolder == null)
						{
							syncSettings.FolderMappings.RemoveAt(syncSettings.FolderMappings.IndexOf(mapping));
						}
						else
						{
							if (matchingFolder.OwnerNodeId != node.NodeId)
							{
								UpdateSharingPermissions(mapping, matchingFolder, cloudClient);
							}
						}
					}
				}
				else
				{
					var isFolderOwner = matchingSyncFolder.OwnerNodeId == node.NodeId;
					if (isFolderOwner && matchingSyncFolder.Name != mapping.RemoteFolderName)
					{
						// Keep server names current with the user configured folder name
						matchingSyncFolder.Name = mapping.RemoteFolderName;
						cloudClient.EndUpdateFolder(cloudClient.BeginUpdateFolder(matchingSyncFolder, node.NodeId, null, null));
					}
					else if (!isFolderOwner)
					{
						// if this is a shared folder, check the permissions and fix if needed
						UpdateSharingPermissions(mapping, matchingSyncFolder, cloudClient);
					}
				}
			}

			// Every path that completes returns true; failures of the cloud calls propagate as
			// exceptions.
			return true;
		}

		public bool IsFolderOwnedByThisNode(SyncFolderMapping folderMapping)
		{
			if (folderMapping.RemoteFolderId == 0) return true; // this could be a new folder; it will be created
			// Reads the cached list from the last ReloadFolders or ApplySettings without a cloud
			// call; an id missing from that list counts as not owned.
			var folder = CloudSyncNode.Folders.SingleOrDefault(m => m.Id == folderMapping.RemoteFolderId);
			if (folder != null)
			{
				return folder.OwnerNodeId == node.NodeId;
			}

			return false;
		}

		/// <summary>
		/// Restart and Stop both delegate to the Service base class with the sync service name.
		/// </summary>
		public bool Restart()
		{
			return RestartService("velvarelsync");
		}

		public bool Stop()
		{
			return StopService("velvarelsync");
		}

		private SyncFolderMapping FindMapping(ulong folderId)
		{
			// Returns the first mapping with that id. Cast, unlike the OfType used elsewhere,
			// expects every item to be a SyncFolderMapping. An id of 0 matches the first mapping
			// not yet created in the cloud.
			return syncSettings.FolderMappings.Cast<SyncFolderMapping>().FirstOrDefault(mapping => mapping.RemoteFolderId == folderId);
		}

		private void RemoveSharingPermissions(CloudControlClient cloudClient, Folder folder)
		{
			// Each time we update permissions we need to get the latest folder
			var retrievedFolder = cloudClient.EndRetrieveFolder(cloudClient.BeginRetrieveFolder(folder.Id, folder.OwnerNodeId, null, null));
			if (retrievedFolder.PermissionsGranted != null)
			{
				// Only the first permission for this node is removed, and the folder is written
				// back under the owner's node id only when one was found.
				var matchingPermission = retrievedFolder.PermissionsGranted.FirstOrDefault(permission => permission.Node.Id == node.NodeId);
				if (matchingPermission != null)
				{
					retrievedFolder.PermissionsGranted.Remove(matchingPermission);
					cloudClient.EndUpdateFolder(cloudClient.BeginUpdateFolder(retrievedFolder, retrievedFolder.OwnerNodeId, null, null));
				}
			}
		}

		private void UpdateSharingPermissions(SyncFolderMapping folderMapping, Folder cloudFolder, CloudControlClient cloudClient)
		{
			// Each time we update permissions we need to get the latest folder we are working with
			var retrievedFolder = cloudClient.EndRetrieveFolder(cloudClient.BeginRetrieveFolder(cloudFolder.Id, cloudFolder.OwnerNodeId, null, null));
			if (node.NodeId == retrievedFolder.OwnerNodeId)
			{
				log.Info("The folder is owned by this node so no permissions are needed.");
				return; // Don't allow us to mess with the ownership or if something weird happened
			}

			var updateRequired = false;
			log.Info("Folder not owned by this node");
			var nodePermissionFound = false;
			if (retrievedFolder.PermissionsGranted != null)
			{
				// Only the first permission entry for this node is examined; if it is too weak, it
				// is raised to the minimum for the mapping's direction.
				foreach (var permission in retrievedFolder.PermissionsGranted)
				{
					if (permission.Node.Id == node.NodeId)
					{
						log.InfoFormat("Found permissions for node {0}.  Operation permission = {1}, desired direction = {2}", node.NodeId, permission.Operation, folderMapping.Direction);
						if (!PermissionsAdequateForDirection(permission.Operation, folderMapping.Direction))
						{
							permission.Operation = MinRequiredOperation(folderMapping.Direction);
							log.InfoFormat("Permissions not adequate.  Permissions update to {0} required", permission.Operation);
							updateRequired = true;
						}
						else
						{
							log.Info("Permissions adequate.  No update being done");
						}

						nodePermissionFound = true;
						break;
					}
				}
			}

			if (!nodePermissionFound)
			{
				// A new grant uses this node's cloud record and the minimum operation; for
				// example, a Download mapping gets ReadOnly.
				var permission = new FolderPermission {FolderId = retrievedFolder.Id, Node = CloudNode, Operation = MinRequiredOperation(folderMapping.Direction)};
				log.InfoFormat("No existing permissions.  Adding new permission of {0} for desired sync direction {1}.", permission.Operation, folderMapping.Direction);
				if (retrievedFolder.PermissionsGranted == null)
				{
					retrievedFolder.PermissionsGranted = new List<FolderPermission>();
				}

				retrievedFolder.PermissionsGranted.Add(permission);
				updateRequired = true;
			}

			// At most one update call is made, and only when a permission was raised or added.
			if (updateRequired)
			{
				cloudClient.EndUpdateFolder(cloudClient.BeginUpdateFolder(retrievedFolder, retrievedFolder.OwnerNodeId, null, null));
			}
		}

		/// <summary>
		/// Download needs only ReadOnly; Upload, Both and any other direction need ReadWrite.
		/// </summary>
		private FolderOperation MinRequiredOperation(SyncFolderDirection direction)
		{
			switch (direction)
			{
				case SyncFolderDirection.Upload:
					return FolderOperation.ReadWrite;

				case SyncFolderDirection.Download:
					return FolderOperation.ReadOnly;

				case SyncFolderDirection.Both:
					return FolderOperation.ReadWrite;
			}

			return FolderOperation.ReadWrite;
		}

		/// <summary>
		/// Compares the grant against the minimum for the direction. A Download mapping with a
		/// ReadWrite grant passes, because anything but None satisfies ReadOnly; an Upload mapping
		/// with ReadOnly fails and gets raised to ReadWrite.
		/// </summary>
		private bool PermissionsAdequateForDirection(FolderOperation permissionOperation, SyncFolderDirection direction)
		{
			var requiredOperation = MinRequiredOperation(direction);
			switch (requiredOperation)
			{
				case FolderOperation.ReadWrite:
					return permissionOperation == FolderOperation.ReadWrite;

				case FolderOperation.ReadOnly:
					return permissionOperation != FolderOperation.None;

				default:
					return false;
			}
		}

		/// <summary>
		/// Builds a lookup from legacy id to current folder id for mappings that have a legacy id
		/// but no current id, with one cloud call each. Dictionary.Add throws if two such mappings
		/// share a legacy id.
		/// </summary>
		private Dictionary<OverlayId, ulong> PopulateLegacyFolderMapping(CloudControlClient cloudClient, SyncFolderMappingCollection folderMappings)
		{
			var folderIdLookupByLegacyFolderId = new Dictionary<OverlayId, ulong>();

			foreach (SyncFolderMapping folderMapping in folderMappings)
			{
				if (folderMapping.RemoteFolderLegacyId == default(OverlayId)) continue;
				if (folderMapping.RemoteFolderId != (ulong) 0) continue;

				ulong folderId = cloudClient.EndRetrieveLegacyFolder(cloudClient.BeginRetrieveLegacyFolder(folderMapping.RemoteFolderLegacyId, node.NodeId, null, null));
				folderIdLookupByLegacyFolderId.Add(folderMapping.RemoteFolderLegacyId, folderId);
			}

			return folderIdLookupByLegacyFolderId;
		}
	}
}
