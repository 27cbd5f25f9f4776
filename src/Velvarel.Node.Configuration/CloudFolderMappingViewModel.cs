/*
 * Backs a dialog that maps a local path to a cloud folder on a chosen node, writing every edit
 * straight into the SyncFolderMapping passed in. The chosen purpose sets the sync direction and
 * rebuilds the node and folder lists. Selecting a node refills the folder list, and selecting a
 * folder writes its id and name into the mapping. Each Path change runs CheckPathForLocalOrRemote
 * and then EvaluateContext, which set the credentials and VSS options, the warning and Done. Done
 * either accepts a local path or starts a background connection test whose completion closes the
 * dialog. Call InitializeState before showing the dialog so that Cancel can restore the path and
 * name it recorded.
 */
namespace Velvarel.Node.Configuration
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Linq;
	using System.Text;
	using System.Threading;
	using Velvarel.Core;
	using Velvarel.Core.Configuration;
	using Velvarel.Core.FS;
	using Velvarel.Core.Networking;
	using Velvarel.Node.Application;
	using Velvarel.Storage.Node;
	using log4net;

	public class CloudFolderMappingViewModel : ViewModelBase
	{
		public const string IsValidPropertyName = "IsValid";
		public const string IsSelectedPropertyName = "IsSelected";
		public const string SelectedNodeIndexPropertyName = "SelectedNodeIndex";
		public const string SelectedFolderIndexPropertyName = "SelectedFolderIndex";
		public const string IsFolderNameEditablePropertyName = "IsFolderNameEditable";
		public const string PathPropertyName = "Path";
		public const string PurposePropertyName = "Purpose";
		public const string PurposeDescriptionPropertyName = "PurposeDescription";
		public const string DirectionPropertyName = "Direction";
		public const string NodeListPropertyName = "NodeList";
		public const string FolderListPropertyName = "FolderList";
		public const string SelectedFolderNamePropertyName = "SelectedFolderName";
		public const string SelectedNodeNamePropertyName = "SelectedNodeName";
		public const string EnableVssPropertyName = "EnableVss";
		public const string IsPathRemotePropertyName = "IsPathRemote";
		public const string IsEnableVssApplicablePropertyName = "IsEnableVssApplicable";
		public const string LocalCacheSelectionPropertyName = "LocalCacheSelection";
		public const string IsLocalCacheSelectionApplicablePropertyName = "IsLocalCacheSelectionApplicable";
		public const string CloudFolderNamePropertyName = "CloudFolderName";
		public const string DialogResultPropertyName = "DialogResult";
		public const string IsDoneEnabledPropertyName = "IsDoneEnabled";
		public const string IsTestInProgressPropertyName = "IsTestInProgress";
		public const string ConnectionTestStatusTextPropertyName = "ConnectionTestStatusText";
		public const string PathMappingWarningTextPropertyName = "PathMappingWarningText";
		public const string ShowPathMappingWarningPropertyName = "ShowPathMappingWarning";

		/// <summary>
		/// Used only to warn when InitializeSyncPurpose cannot infer a purpose from the stored
		/// direction.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(typeof(CloudFolderMappingViewModel));

		private SyncPurpose purpose;
		private IList<SyncPurpose> availableSyncPurposes;
		/// <summary>
		/// Maps each non-primary node to the folders it offers; may be null, in which case only the
		/// primary node is ever listed.
		/// </summary>
		private Dictionary<NodeViewModel, IEnumerable<CloudFolderViewModel>> nodeFolderMap;
		private NodeViewModel primaryNode;
		private CloudFolderViewModel primaryFolder;
		private bool isSelected;
		private int selectedNodeIndex;
		private int selectedFolderIndex;
		private bool isPathRemote;
		/// <summary>
		/// Compared with node ids and folder owner ids to decide whether the folder name is
		/// editable and whether the folder is owned here.
		/// </summary>
		private OverlayId configNodeId;
		private NotifyChangesCollection<NodeViewModel> nodeList;
		private NotifyChangesCollection<CloudFolderViewModel> folderList;
		private string cloudFolderName;
		private bool? dialogResult;
		private bool isDoneEnabled = true;
		private bool isTestInProgress;
		/// <summary>
		/// Snapshot taken by InitializeState and restored by Cancel; originalCloudFolderName below
		/// works the same way.
		/// </summary>
		private string originalPath = string.Empty;
		private string originalCloudFolderName = string.Empty;
		private string connectionTestStatusText = string.Empty;
		private string pathMappingWarningText = string.Empty;
		private bool showPathMappingWarning;
		private BackgroundWorker connectionTestWorker;
		/// <summary>
		/// Null until a connection test finishes, true or false afterwards; InitializeState resets
		/// it so EvaluateContext stops using the previous test's outcome.
		/// </summary>
		private bool? connectionSuccessful;

		public CloudFolderMappingViewModel(SyncFolderMapping fm, NodeViewModel primaryNode, CloudFolderViewModel primaryFolder, Dictionary<NodeViewModel, IEnumerable<CloudFolderViewModel>> nodeFolderMap, OverlayId configNodeId)
		{
			this.BrowseCommand = new ViewModelCommand(execute => this.Browse());
			this.CancelCommand = new ViewModelCommand(execute => this.Cancel());
			this.DoneCommand = new ViewModelCommand(execute => this.Done());

			this.SyncFolderMapping = fm;
			// A nonzero RemoteFolderId marks a cloud folder that already exists; this and
			// IsExistingMappedLocally are fixed here and later lock editing.
			this.IsExistingCloudFolder = this.SyncFolderMapping.RemoteFolderId != 0;
			this.IsExistingMappedLocally = this.IsMappedLocally;

			this.ConnectionTestStatusText = Properties.Resources.ConnectionTestStatusInProgress;
			this.PathMappingWarningText = Properties.Resources.PathMappingInvalidText;

			this.configNodeId = configNodeId;
			this.nodeFolderMap = nodeFolderMap;
			this.primaryNode = primaryNode;
			this.primaryFolder = primaryFolder;
			// Mirrors renames of the primary folder into the mapping's RemoteFolderName through
			// PrimaryFolderPropertyChanged.
			this.primaryFolder.PropertyChanged += this.PrimaryFolderPropertyChanged;

			this.nodeList = new NotifyChangesCollection<NodeViewModel>(() => this.OnPropertyChanged(NodeListPropertyName));

			// The primary node goes first so that the default index 0 selects it together with its
			// single folder.
			this.nodeList.Add(this.primaryNode);
			// folderList is still null here, which is why the CloudFolderName setter checks it
			// before touching SelectedFolder.
			this.CloudFolderName = this.primaryNode.DisplayName;

			if (this.nodeFolderMap != null)
			{
				foreach (NodeViewModel node in this.nodeFolderMap.Keys)
				{
					this.nodeList.Add(node);
				}
			}

			// Must exist before SelectedNodeIndex is set, because that setter clears and refills
			// it.
			this.folderList = new NotifyChangesCollection<CloudFolderViewModel>(() => this.OnPropertyChanged(FolderListPropertyName));

			// Default node selection
			this.SelectedNodeIndex = 0;

			// Needs a selected folder for the ownership check, so it runs after the default
			// selection. Setting Purpose also sets Direction and, for new folders, rebuilds the
			// node list built above.
			this.InitializeSyncPurpose();

			this.InitializeMoreInfos();

			this.CredentialsCollector = new CredentialsCollectionViewModel();
			this.CredentialsCollector.ShowPassword = true;
			this.CredentialsCollector.MinimumPasswordLength = 0;
			this.CredentialsCollector.UserNameChanged += this.UserNameChanged;
			this.CredentialsCollector.PasswordChanged += this.PasswordChanged;

			CredentialsSettings credentialsSettings = this.SyncFolderMapping.Credentials;
			// Only complete credentials are copied into the collector; anything else is dropped
			// from the model, so Credentials is either valid or null.
			if (credentialsSettings != null && credentialsSettings.IsValid)
			{
				this.CredentialsCollector.UserName = credentialsSettings.UserName;
				this.CredentialsCollector.Password = credentialsSettings.Password;
			}
			else
			{
				// Ensure the model is consistent
				this.SyncFolderMapping.Credentials = null;
			}

			// The quota view model reads and writes CacheQuota on the mapping through these
			// delegates rather than keeping its own copy.
			this.PrivateCacheQuota = new QuotaViewModel(() => this.SyncFolderMapping.CacheQuota, value => this.SyncFolderMapping.CacheQuota = value);
			this.UpdatePrivateQuotaApplicability();

			// Runs last because it sets CredentialsCollector.IsApplicable and may rewrite Path,
			// which needs every member above in place.
			this.CheckPathForLocalOrRemote();
		}

		#region Properties

		public CredentialsCollectionViewModel CredentialsCollector { get; private set; }

		public InfoBubbleViewModel CloudFolderSelectionMoreInfo { get; private set; }

		public InfoBubbleViewModel LocalFolderSelectionMoreInfo { get; private set; }

		public InfoBubbleViewModel CredentialsMoreInfo { get; private set; }

		public InfoBubbleViewModel LocalCacheSelectionMoreInfo { get; private set; }

		public InfoBubbleViewModel VssMoreInfo { get; private set; }

		public SyncFolderMapping SyncFolderMapping { get; private set; }

		public IList<NodeViewModel> NodeList
		{
			get
			{
				// Returns a fresh copy on each read, so callers cannot change the internal
				// collection; FolderList does the same.
				return new List<NodeViewModel>(this.nodeList);
			}
		}

		public IList<CloudFolderViewModel> FolderList
		{
			get
			{
				return new List<CloudFolderViewModel>(this.folderList);
			}
		}

		public IList<SyncPurpose> AvailableSyncPurposes
		{
			get
			{
				return this.availableSyncPurposes;
			}

			private set
			{
				this.availableSyncPurposes = value;
			}
		}

		public IFileDialogService FileDialogService { get; set; }

		public IViewModelCommand BrowseCommand { get; private set; }

		public IViewModelCommand RemoveCommand { get; set; }

		public IViewModelCommand CancelCommand { get; private set; }

		public IViewModelCommand DoneCommand { get; private set; }

		public bool IsSelected
		{
			get
			{
				return this.isSelected;
			}

			set
			{
				if (this.IsSelected != value)
				{
					this.isSelected = value;
					this.OnPropertyChanged(IsSelectedPropertyName);
				}
			}
		}

		public bool IsCloudFolderSelectionEditable
		{
			get
			{
				return !this.IsExistingCloudFolder;
			}
		}

		public int SelectedNodeIndex
		{
			get
			{
				return this.selectedNodeIndex;
			}

			set
			{
				// -1 is ignored, which keeps the previous node and folder lists in place.
				if (value != -1)
				{
					this.selectedNodeIndex = value;

					this.OnPropertyChanged(SelectedNodeIndexPropertyName);
					this.OnPropertyChanged(SelectedNodeNamePropertyName);
					this.OnPropertyChanged(IsValidPropertyName);

					this.folderList.Clear();

					NodeViewModel node = this.SelectedNode;
					if (node != null)
					{
						if (node == this.primaryNode)
						{
							this.folderList.Add(this.primaryFolder);
							this.SelectedFolderIndex = 0;
						}
						else
						{
							// Only keys of nodeFolderMap reach nodeList besides the primary node,
							// so this lookup finds the node.
							foreach (CloudFolderViewModel folder in this.nodeFolderMap[this.SelectedNode])
							{
								this.folderList.Add(folder);
							}

							// If the given node has fewer folders, move to the root
							this.SelectedFolderIndex = this.SelectedFolderIndex > this.folderList.Count - 1 ? 0 : this.SelectedFolderIndex;
						}
					}
				}
			}
		}

		public NodeViewModel SelectedNode
		{
			get
			{
				if (this.SelectedNodeIndex < 0 || this.SelectedNodeIndex >= this.nodeList.Count)
				{
					return null;
				}

				return this.nodeList[this.SelectedNodeIndex];
			}
		}

		public string SelectedNodeName
		{
			get 
			{ 
				NodeViewModel node = this.SelectedNode;
				if (node == null)
				{
					return string.Empty;
				}

				return node.DisplayName;
			}
		}

		public int SelectedFolderIndex
		{
			get
			{
				return this.selectedFolderIndex;
			}

			set
			{
				if (value != -1)
				{
					// The index may point past the list; the SelectedFolder bounds check then
					// yields null and the mapping is cleared to an empty name and id 0.
					this.selectedFolderIndex = value;

					if (this.SelectedFolder != null)
					{
						this.SelectedFolderName = this.SelectedFolder.Name;
						this.SyncFolderMapping.RemoteFolderId = this.SelectedFolder.Id;
					}
					else
					{
						this.SelectedFolderName = string.Empty;
						this.SyncFolderMapping.RemoteFolderId = 0;
					}

					// Must be done after SyncFolderMapping.RemoteFolderName is set
					this.OnPropertyChanged(SelectedFolderIndexPropertyName);
					this.OnPropertyChanged(IsFolderNameEditablePropertyName);
					this.OnPropertyChanged(IsValidPropertyName);
				}
			}
		}

		public CloudFolderViewModel SelectedFolder
		{
			get
			{
				if (this.SelectedFolderIndex < 0 || this.SelectedFolderIndex >= this.folderList.Count)
				{
					return null;
				}

				return this.folderList[this.SelectedFolderIndex];
			}
		}

		public string SelectedFolderName
		{
			get { return this.SyncFolderMapping.RemoteFolderName; }

			// Also pushes the value into CloudFolderName. That setter calls back here, but the
			// mapping already holds the value, so the equality check ends the loop.
			private set
			{
				if (this.SyncFolderMapping.RemoteFolderName != value)
				{
					this.SyncFolderMapping.RemoteFolderName = value;
					this.CloudFolderName = value;
					this.OnPropertyChanged(SelectedFolderNamePropertyName);
				}
			}
		}

		public string CloudFolderName
		{
			get
			{
				return this.cloudFolderName;
			}

			set
			{
				if (this.cloudFolderName != value)
				{
					this.cloudFolderName = value;

					// Renaming the selected folder raises its Name change; for the primary folder
					// PrimaryFolderPropertyChanged then updates the mapping first, and the call
					// below becomes a no-op.
					if (this.folderList != null && this.SelectedFolder != null)
					{
						if (this.SelectedFolder.Name != value)
						{
							this.SelectedFolder.Name = value;
						}
					}

					this.SelectedFolderName = value;
					this.OnPropertyChanged(CloudFolderNamePropertyName);
					this.EvaluateContext();
				}
			}
		}

		public bool IsFolderNameEditable
		{
			get
			{
				// Only folders on the node whose Id equals configNodeId can be renamed.
				return this.SelectedNode != null ? this.SelectedNode.Id == this.configNodeId : false;
			}
		}

		public string Path
		{
			get { return this.SyncFolderMapping.LocalPath; }

			// There is no equality check, so every assignment notifies and revalidates.
			// CheckPathForLocalOrRemote may assign Path again with a cleaned or UNC form, and the
			// inner pass then checks that form.
			set
			{
				this.SyncFolderMapping.LocalPath = value;
				this.OnPropertyChanged(PathPropertyName);
				this.OnPropertyChanged(IsValidPropertyName);
				this.CheckPathForLocalOrRemote();
				this.EvaluateContext();
			}
		}

		public bool IsLocalFolderEditable
		{
			get
			{
				// Editing is locked only when the folder already existed in the cloud and was
				// mapped locally at construction; IsPurposeEditable follows the same rule.
				return !this.IsExistingCloudFolder || !this.IsExistingMappedLocally;
			}
		}

		public SyncPurpose Purpose
		{
			get
			{ 
				return this.purpose;
			}

			set
			{
				// Order matters: the direction follows the purpose first, then the node and folder
				// lists are rebuilt for it.
				this.purpose = value;
				this.OnPropertyChanged(PurposePropertyName);
				this.OnPropertyChanged(PurposeDescriptionPropertyName);
				this.UpdateSyncDirection();
				this.UpdateCloudFolderSelectionLists();
			}
		}

		public bool IsPurposeEditable
		{
			get
			{
				return !this.IsExistingCloudFolder || !this.IsExistingMappedLocally;
			}
		}

		public string PurposeDescription
		{
			get
			{
				switch (this.Purpose)
				{
					case SyncPurpose.DisasterProtection:
						return Properties.Resources.SyncPurposeDisasterProtectionDescription;
					case SyncPurpose.InstantAccessBackup:
						return Properties.Resources.SyncPurposeInstantRestoreDescription;
					case SyncPurpose.SharingCollaboration:
						return Properties.Resources.SyncPurposeSharingCollaborationDescription;
				}

				// Purposes other than the three handled cases have no description.
				return null;
			}
		}

		public SyncFolderDirection Direction
		{
			get
			{
				return this.SyncFolderMapping.Direction;
			}

			private set
			{
				if (value != this.Direction)
				{
					this.SyncFolderMapping.Direction = value;
					this.OnPropertyChanged(DirectionPropertyName);
					// IsLocalCacheSelectionApplicable is derived from Direction, so it is
					// announced with it.
					this.OnPropertyChanged(IsLocalCacheSelectionApplicablePropertyName);
				}
			}
		}

		public string DirectionDescription
		{
			get
			{
				switch (this.Direction)
				{
					case SyncFolderDirection.DownUp:
						return Properties.Resources.SyncDirectionDownUp;
					case SyncFolderDirection.DownOnly:
						return Properties.Resources.SyncDirectionDownOnly;
					case SyncFolderDirection.UpOnly:
						return Properties.Resources.SyncDirectionUpOnly;
				}

				// Any direction not matched above falls back to the DownUp text.
				return Properties.Resources.SyncDirectionDownUp;
			}
		}

		public bool EnableVss
		{
			get
			{ 
				return this.SyncFolderMapping.VssEnabled;
			}

			set
			{
				// CheckPathForLocalOrRemote forces this to false whenever the path is remote.
				if (value != this.EnableVss)
				{
					this.SyncFolderMapping.VssEnabled = value;
					this.OnPropertyChanged(EnableVssPropertyName);
				}
			}
		}

		public SyncFolderCache LocalCacheSelection
		{
			get
			{ 
				return this.SyncFolderMapping.Cache; 
			}

			set
			{ 
				this.SyncFolderMapping.Cache = value;
				this.OnPropertyChanged(LocalCacheSelectionPropertyName);
				this.UpdatePrivateQuotaApplicability();
			}
		}

		public QuotaViewModel PrivateCacheQuota { get; private set; }

		public bool IsValid
		{
			get
			{
				// Requires a selected node and folder as well as a local mapping; IsDoneEnabled
				// also depends on it.
				return this.IsMappedInCloud && this.IsMappedLocally;
			}
		}

		public bool IsMappedInCloud
		{
			get
			{
				return this.SelectedNode != null && this.SelectedFolder != null;
			}
		}

		public bool IsMappedLocally
		{
			get
			{
				return ViewModelUtils.IsFolderMappedLocally(this.Path, Properties.Resources.CloudFolderNoLocalMapping);
			}
		}

		public bool IsPathRemote
		{
			get
			{
				return this.isPathRemote;
			}

			set
			{
				if (value != this.isPathRemote)
				{
					this.isPathRemote = value;
					this.OnPropertyChanged(IsPathRemotePropertyName);
					this.OnPropertyChanged(IsEnableVssApplicablePropertyName);
				}
			}
		}

		public bool IsEnableVssApplicable
		{
			get
			{
				return !this.IsPathRemote;
			}
		}

		public bool IsLocalCacheSelectionApplicable
		{
			get { return this.Direction != SyncFolderDirection.DownOnly; }
		}

		public bool IsExistingCloudFolder { get; private set; }

		public bool IsExistingMappedLocally { get; private set; }

		public bool? DialogResult
		{
			get
			{
				return this.dialogResult;
			}

			set
			{
				this.dialogResult = value;
				// Assigning null stores the value without raising a change; only true or false are
				// announced.
				if (this.dialogResult.HasValue)
				{
					this.OnPropertyChanged(DialogResultPropertyName);
				}
			}
		}

		public bool IsDoneEnabled
		{
			get
			{
				// The stored flag is combined with IsValid, so Done stays disabled for an
				// incomplete mapping even when the flag is true. The setter compares against the
				// raw flag only.
				return this.isDoneEnabled && this.IsValid;
			}

			set
			{
				if (value != this.isDoneEnabled)
				{
					this.isDoneEnabled = value;
					this.OnPropertyChanged(IsDoneEnabledPropertyName);
				}
			}
		}

		public bool IsTestInProgress
		{
			get
			{
				return this.isTestInProgress;
			}

			set
			{
				this.isTestInProgress = value;
				this.OnPropertyChanged(IsTestInProgressPropertyName);
			}
		}

		public string ConnectionTestStatusText
		{
			get
			{
				return this.connectionTestStatusText;
			}

			set
			{
				if (value != this.connectionTestStatusText)
				{
					this.connectionTestStatusText = value;
					this.OnPropertyChanged(ConnectionTestStatusTextPropertyName);
				}
			}
		}

		public string PathMappingWarningText
		{
			get
			{
				return this.pathMappingWarningText;
			}

			set
			{
				if (value != this.pathMappingWarningText)
				{
					this.pathMappingWarningText = value;
					this.OnPropertyChanged(PathMappingWarningTextPropertyName);
				}
			}
		}

		public bool ShowPathMappingWarning
		{
			get
			{
				return this.showPathMappingWarning;
			}

			set
			{
				if (value != this.showPathMappingWarning)
				{
					this.showPathMappingWarning = value;
					this.OnPropertyChanged(ShowPathMappingWarningPropertyName);
				}
			}
		}

		#endregion

		public void InitializeState()
		{
			this.connectionSuccessful = null;
			this.ShowPathMappingWarning = false;
			this.DialogResult = null;

			// Records the values that Cancel restores; call before each time the dialog is shown.
			this.originalCloudFolderName = this.CloudFolderName;
			this.originalPath = this.Path;
		}

		public bool IsFolderOwnedByThisNode(bool allowNewFolders = true)
		{
			// Example: with allowNewFolders true, a default OwnerId counts as owned; with false,
			// the owner must equal configNodeId and be non-default. With no selected folder the
			// result is false.
			if (this.SelectedFolder != null)
			{
				OverlayId ownerId = this.SelectedFolder.OwnerId;

				if (allowNewFolders)
				{
					return ownerId == this.configNodeId || ownerId == default(OverlayId);
				}

				return ownerId == this.configNodeId && ownerId != default(OverlayId);
			}

			return false;
		}

		public void Cancel()
		{
			// Requests a stop for a connection test still running; its completion handler still
			// runs afterwards.
			if (this.connectionTestWorker != null && this.connectionTestWorker.IsBusy && this.connectionTestWorker.WorkerSupportsCancellation)
			{
				this.connectionTestWorker.CancelAsync();
			}

			if (this.originalPath != this.Path)
			{
				// The restore goes through the setters, so the mapping, the path checks and
				// EvaluateContext are all brought back in step.
				this.Path = this.originalPath;
			}

			if (this.originalCloudFolderName != this.CloudFolderName)
			{
				this.CloudFolderName = this.originalCloudFolderName;
			}

			this.DialogResult = false;
		}

		public void Done()
		{
			// A nonempty remote path closes the dialog only later, from
			// TestConnection_RunWorkerCompleted and only on success. An invalid local path shows
			// the warning and keeps the dialog open. Any other path closes it at once.
			if (!string.IsNullOrEmpty(this.Path) && ViewModelUtils.IsPathRemote(this.Path))
			{
				this.TestConnection();
			}
			else if (!ViewModelUtils.IsPathValid(this.Path))
			{
				this.ShowPathMappingWarning = true;
				return;
			}
			else
			{
				this.ShowPathMappingWarning = false;
				this.DialogResult = true;
			}
		}

		#region Methods

		/// <summary>
		/// Strips every character in invalidCloudFolderNameChars and keeps the rest in order; for
		/// example "a:b/c" becomes "abc". A null argument throws on Length.
		/// </summary>
		internal static string SanitizeCloudFolderName(string proposedName)
		{
			StringBuilder newName = new StringBuilder(proposedName.Length);

			for (int i = 0; i < proposedName.Length; i++)
			{
				bool badchar = false;
				for(int j = 0; j < CloudFolderMappingViewModel.invalidCloudFolderNameChars.Length; j++)
				{
					if(CloudFolderMappingViewModel.invalidCloudFolderNameChars[j] == proposedName[i])
					{
						badchar = true;
						break;
					}
				}

				if(!badchar)
				{
					newName.Append(proposedName[i]);
				}
			}

			return newName.ToString();
		}

		/// <summary>
		/// Validates the path and cloud folder name and updates the warning and the Done enablement.
		/// </summary>
		private void EvaluateContext()
		{
			bool pathIsValid = false;
			bool cloudFolderNameIsValid = true;

			pathIsValid = ViewModelUtils.IsPathValid(this.Path);

			// The connection-failure text is chosen whenever a remote path has a finished test,
			// even a successful one; in that case the warning itself stays hidden below.
			if (ViewModelUtils.IsPathRemote(this.Path) && this.connectionSuccessful.HasValue)
			{
				this.PathMappingWarningText = Velvarel.Node.Configuration.Properties.Resources.PathMappingConnectionFailedText;
			}
			else
			{
				this.PathMappingWarningText = Velvarel.Node.Configuration.Properties.Resources.PathMappingInvalidText;
			}

			// The folder name is checked only for a valid path, and its text overrides the one
			// chosen above.
			if (pathIsValid)
			{
				if (!FilePath.ValidateRootFolderName(this.CloudFolderName))
				{
					this.PathMappingWarningText = Velvarel.Node.Configuration.Properties.Resources.PathMappingInvalidCloudFolder;
					cloudFolderNameIsValid = false;
				}
			}

			// Example: a valid path with a name rejected by ValidateRootFolderName shows the
			// invalid-cloud-folder text and disables Done.
			this.ShowPathMappingWarning = !pathIsValid || !cloudFolderNameIsValid || (this.connectionSuccessful.HasValue && !this.connectionSuccessful.Value); 
			this.IsDoneEnabled = !pathIsValid ? false : cloudFolderNameIsValid;
		}

		private void Browse()
		{
			// FileDialogService must be assigned before BrowseCommand runs, since it is used
			// without a null check.
			this.FileDialogService.Description = Properties.Resources.CloudFolderBrowseDialogDescription;
			if (this.FileDialogService.FolderBrowserDialog())
			{
				this.Path = this.FileDialogService.Path;

				// The folder name is taken from the chosen path only for a new cloud folder on
				// this node whose name was not set by hand.
				if (!this.IsExistingCloudFolder && this.SelectedFolder != null && this.IsFolderNameEditable && !this.SelectedFolder.ManualName)
				{
					DirectoryInfo localFolder = new DirectoryInfo(this.Path);
					this.SelectedFolder.Name = SanitizeCloudFolderName(localFolder.Name);
					this.SelectedFolder.ManualName = false;
					// Assigning the same index reruns the setter, which refills the folder list
					// and writes the new folder name into the mapping.
					this.SelectedNodeIndex = this.SelectedNodeIndex;
				}
			}
		}

		private void TestConnection()
		{
			// Each test gets a new worker that supports cancellation, so that Cancel can stop it.
			this.connectionTestWorker = new BackgroundWorker();
			this.connectionTestWorker.WorkerSupportsCancellation = true;
			this.connectionTestWorker.DoWork += this.TestConnection_DoWork;
			this.connectionTestWorker.RunWorkerCompleted += this.TestConnection_RunWorkerCompleted;
			this.connectionTestWorker.RunWorkerAsync(this);
		}

		private void TestConnection_DoWork(object sender, DoWorkEventArgs e)
		{
			BackgroundWorker worker = sender as BackgroundWorker;
			NetworkResourceConnection networkingTool = null;

			this.IsTestInProgress = true;
			this.IsDoneEnabled = false;
			this.ShowPathMappingWarning = false;

			// Connect runs on its own background thread so that this loop can check for
			// cancellation every 500 ms while Connect blocks. As a background thread it does not
			// keep the process alive.
			Thread ResourceConnectionThread = new Thread(() =>
			{
			networkingTool = new NetworkResourceConnection();
			this.connectionSuccessful = networkingTool.Connect(this.Path, this.CredentialsCollector.UserName, this.CredentialsCollector.Password);
			})
			{ IsBackground = true };
			ResourceConnectionThread.Start();

			while (ResourceConnectionThread.IsAlive)
			{
				if (worker.CancellationPending)
				{
					// networkingTool is set inside the thread and can still be null if
					// cancellation arrives early.
					if (networkingTool != null)
					{
						networkingTool.Cancel(this.Path);
						networkingTool.Dispose();
						networkingTool = null;
					}

					e.Cancel = true;
					return;
				}

				Thread.Sleep(500);
			}
		}

		private void TestConnection_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// After a cancellation connectionSuccessful can still be null, which takes the warning
			// branch.
			if (this.connectionSuccessful.HasValue && this.connectionSuccessful.Value)
			{
				this.DialogResult = true;
				this.ShowPathMappingWarning = false;
			}
			else
			{
				this.ShowPathMappingWarning = true;
			}

			this.IsTestInProgress = false;
			this.IsDoneEnabled = true;
			// Now that connectionSuccessful is set, EvaluateContext uses the connection-failure
			// text for a remote path.
			this.EvaluateContext();
		}

		private void PrimaryFolderPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Matches CloudFolderViewModel.NamePropertyName, and updates the mapping whether or
			// not the primary folder is the one selected.
			if (e.PropertyName == "Name")
			{
				this.SelectedFolderName = this.primaryFolder.Name;
			}
		}

		private void UserNameChanged(object sender, EventArgs e)
		{
			// Credentials are created on demand and dropped again when both fields are empty.
			// Example: clearing the user name while the password is empty sets Credentials to
			// null.
			this.EnsureCredentialsExistOnModel();
			this.SyncFolderMapping.Credentials.UserName = this.CredentialsCollector.UserName;
			this.ClearCredentialsFromModelIfNeeded();
		}

		private void PasswordChanged(object sender, EventArgs e)
		{
			this.EnsureCredentialsExistOnModel();
			this.SyncFolderMapping.Credentials.Password = this.CredentialsCollector.Password;
			this.ClearCredentialsFromModelIfNeeded();
		}

		private void EnsureCredentialsExistOnModel()
		{
			if (this.SyncFolderMapping.Credentials == null)
			{
				this.SyncFolderMapping.Credentials = new CredentialsSettings();
			}
		}

		private void ClearCredentialsFromModelIfNeeded()
		{
			CredentialsSettings credentials = this.SyncFolderMapping.Credentials;
			if (credentials != null && string.IsNullOrEmpty(credentials.UserName) && string.IsNullOrEmpty(credentials.Password))
			{
				this.SyncFolderMapping.Credentials = null;
			}
		}

		private void CheckPathForLocalOrRemote()
		{
			string cleanedPath = this.Path;
			// Invalid characters are replaced before the remote test, so the test sees the cleaned
			// form.
			bool pathHadBadChars = ViewModelUtils.PathContainsInvalidCharacters(cleanedPath);
			if (pathHadBadChars)
			{
				cleanedPath = ViewModelUtils.ReplaceInvalidPathCharacters(cleanedPath);
			}

			this.IsPathRemote = ViewModelUtils.IsPathRemote(cleanedPath);
			// A local path on a mapped drive is stored in its UNC form. Otherwise it is stored
			// cleaned only if it had invalid characters, and a remote path keeps its text.
			if (!this.IsPathRemote)
			{
				if(ViewModelUtils.IsPathMappedDrive(cleanedPath))
				{
					this.Path = ViewModelUtils.GetUncPath(cleanedPath);
				}
				else if(pathHadBadChars)
				{
					this.Path = cleanedPath;
				}
			}

			// Alternate credentials apply only to remote paths, and VSS is switched off for them.
			this.CredentialsCollector.IsApplicable = this.IsPathRemote;

			if (!this.IsEnableVssApplicable)
			{
				this.EnableVss = false;
			}
		}

		/// <summary>
		/// Enables the private cache quota only when the private cache is selected.
		/// </summary>
		private void UpdatePrivateQuotaApplicability()
		{
			this.PrivateCacheQuota.IsApplicable = this.LocalCacheSelection == SyncFolderCache.Private;
		}

		private void InitializeMoreInfos()
		{
			// Each of the five info bubbles uses the MoreInfo type and a resource message.
			this.CloudFolderSelectionMoreInfo = new InfoBubbleViewModel();
			this.CloudFolderSelectionMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.MoreInfo;
			this.CloudFolderSelectionMoreInfo.Message = Velvarel.Node.Configuration.Properties.Resources.CloudFoldersPageCloudFolderSelectionMoreInfo;

			this.LocalFolderSelectionMoreInfo = new InfoBubbleViewModel();
			this.LocalFolderSelectionMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.MoreInfo;
			this.LocalFolderSelectionMoreInfo.Message = Velvarel.Node.Configuration.Properties.Resources.CloudFoldersPageLocalFolderSelectionMoreInfo;
			
			this.CredentialsMoreInfo = new InfoBubbleViewModel();
			this.CredentialsMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.MoreInfo;
			this.CredentialsMoreInfo.Message = Velvarel.Node.Configuration.Properties.Resources.AlternateCredentialsMoreInfo;
			
			this.LocalCacheSelectionMoreInfo = new InfoBubbleViewModel();
			this.LocalCacheSelectionMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.MoreInfo;
			this.LocalCacheSelectionMoreInfo.Message = Velvarel.Node.Configuration.Properties.Resources.CloudFoldersPageLocalCacheSelectionMoreInfo;
			
			this.VssMoreInfo = new InfoBubbleViewModel();
			this.VssMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.MoreInfo;
			this.VssMoreInfo.Message = Velvarel.Node.Configuration.Properties.Resources.CloudFoldersPageVssMoreInfo;
		}

		private void InitializeSyncPurpose()
		{
			this.AvailableSyncPurposes = new List<SyncPurpose>();

			// Uses the default allowNewFolders, so a folder with a default OwnerId counts as
			// owned.
			bool folderOwnedByNode = this.IsFolderOwnedByThisNode();
			// Example: an existing folder owned by another node offers InstantAccessBackup and
			// SharingCollaboration. A new folder with other nodes in the map offers all three.
			// Otherwise only DisasterProtection is offered.
			if (this.IsExistingCloudFolder && folderOwnedByNode != false)
			{
				// No purpose, but Disaster Protection will have right defaults
				this.AvailableSyncPurposes.Add(SyncPurpose.DisasterProtection);
			}
			else if (this.IsExistingCloudFolder && !folderOwnedByNode)
			{
				this.AvailableSyncPurposes.Add(SyncPurpose.InstantAccessBackup);
				this.AvailableSyncPurposes.Add(SyncPurpose.SharingCollaboration);
			}
			else if (this.nodeFolderMap != null && this.nodeFolderMap.Count > 0)
			{
				this.AvailableSyncPurposes.Add(SyncPurpose.DisasterProtection);
				this.AvailableSyncPurposes.Add(SyncPurpose.InstantAccessBackup);
				this.AvailableSyncPurposes.Add(SyncPurpose.SharingCollaboration);
			}
			else
			{
				this.AvailableSyncPurposes.Add(SyncPurpose.DisasterProtection);
			}

			if (folderOwnedByNode)
			{
				this.Purpose = SyncPurpose.DisasterProtection;
			}
			else if (!folderOwnedByNode && this.Direction == SyncFolderDirection.DownOnly)
			{
				this.Purpose = SyncPurpose.InstantAccessBackup;
			}
			else if (!folderOwnedByNode && this.Direction == SyncFolderDirection.DownUp)
			{
				this.Purpose = SyncPurpose.SharingCollaboration;
			}
			else
			{
				SyncPurpose defaultPurpose = SyncPurpose.DisasterProtection;
				log.WarnFormat("Unable to infer sync purpose, defaulting to {0}.  OwnFolder={1}, Direction={2}", defaultPurpose, folderOwnedByNode, this.Direction);
				this.Purpose = defaultPurpose;
			}
		}

		private void UpdateSyncDirection()
		{
			// Purposes not listed leave the direction unchanged.
			switch (this.Purpose)
			{
				case SyncPurpose.DisasterProtection:
					this.Direction = SyncFolderDirection.DownUp;
					break;
				case SyncPurpose.InstantAccessBackup:
					this.Direction = SyncFolderDirection.DownOnly;
					break;
				case SyncPurpose.SharingCollaboration:
					this.Direction = SyncFolderDirection.DownUp;
					break;
			}
		}

		/// <summary>
		/// Rebuilds the cloud folder selection lists based on the current sync purpose.
		/// </summary>
		private void UpdateCloudFolderSelectionLists()
		{
			// Existing cloud folders keep the lists built in the constructor.
			if (!this.IsCloudFolderSelectionEditable)
			{
				return;
			}

			this.nodeList.Clear();
			this.folderList.Clear();

			switch (this.Purpose)
			{
				case SyncPurpose.DisasterProtection:
					{
						this.nodeList.Add(this.primaryNode);
						this.folderList.Add(this.primaryFolder);
						// The setter clears the folder list and adds the primary folder again,
						// then selects it.
						this.SelectedNodeIndex = 0;
					}
					break;
				case SyncPurpose.InstantAccessBackup:
				case SyncPurpose.SharingCollaboration:
					{
						// These purposes list only the other nodes, never the primary. With a null
						// or empty map nothing is selected and IsMappedInCloud is false.
						if (this.nodeFolderMap != null)
						{
							foreach (NodeViewModel node in this.nodeFolderMap.Keys)
							{
								this.nodeList.Add(node);
							}
						}

						this.SelectedNodeIndex = 0;
					}
					break;
			}
		}

		#endregion

		/// <summary>
		/// Characters that SanitizeCloudFolderName removes from names derived from local folders.
		/// </summary>
		private static char[] invalidCloudFolderNameChars = new char[] { '/', '\\', ':' };
	}
}
