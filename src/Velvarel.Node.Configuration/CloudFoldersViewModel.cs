/*
 * Edits one sync folder mapping in a dialog. It pairs a cloud folder, picked from a node list and
 * that node's folder list, with a local or network path, a sync purpose, optional network
 * credentials, and cache and VSS settings. Most choices are written straight into the
 * SyncFolderMapping it was given. The constructor builds the lists, selects the first node, then
 * infers the purpose, which fixes the sync direction and may rebuild both lists. Setting Path
 * reclassifies and re-checks it. Done either accepts the path or, for remote paths, starts a
 * background connection test whose completion decides DialogResult; Cancel restores the path
 * snapshotted by InitializeState.
 */
using Velvarel.Core;
using Velvarel.Core.Configuration;
using Velvarel.Core.Networking;
using Velvarel.Node.Application;
using Velvarel.Node.Configuration.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using Velvarel.Control.Client;
using Velvarel.Core.FS;

namespace Velvarel.Node.Configuration
{
    /// <summary>
    /// Holds dialog state over a SyncFolderMapping and reports property changes through
    /// OnPropertyChanged, using the name constants below.
    /// </summary>
    public class ShareFolderMappingViewModel : ViewModelBase
    {
        #region Property Names

        /// <summary>
        /// These strings are passed to OnPropertyChanged and must equal the matching property
        /// names, so renaming a property means updating its constant too.
        /// </summary>
        public const string IsValidPropertyName = "IsValid";
        public const string IsSelectedPropertyName = "IsSelected";
        public const string IsSyncPurposeRestorePropertyName = "IsSyncPurposeRestore";
        public const string IsSyncPurposeSharingPropertyName = "IsSyncPurposeSharing";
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
        public const string DialogResultPropertyName = "DialogResult";
        public const string IsDoneEnabledPropertyName = "IsDoneEnabled";
        public const string IsTestInProgressPropertyName = "IsTestInProgress";
        public const string ConnectionTestStatusTextPropertyName = "ConnectionTestStatusText";
        public const string PathMappingWarningTextPropertyName = "PathMappingWarningText";
        public const string ShowPathMappingWarningPropertyName = "ShowPathMappingWarning";

        #endregion

        /// <summary>
        /// Backing value for Purpose. It lives here rather than in the mapping; only the Direction
        /// derived from it is written to the mapping.
        /// </summary>
        private SyncPurpose purpose;
        private IList<SyncPurpose> availableSyncPurposes;
        /// <summary>
        /// Extra nodes offered for selection, each with its cloud folders; may be null. Every node
        /// in nodeList other than primaryNode comes from these keys, which is why SelectedNodeIndex
        /// can index this map directly.
        /// </summary>
        private Dictionary<NodeViewModel, IEnumerable<CloudFolderViewModel>> nodeFolderMap;
        private NodeViewModel primaryNode;
        /// <summary>
        /// The only folder listed when primaryNode is selected.
        /// </summary>
        private CloudFolderViewModel primaryFolder;
        private bool isSelected;
        private int selectedNodeIndex;
        private int selectedFolderIndex;
        /// <summary>
        /// Path captured by InitializeState and put back by Cancel. It starts empty, so cancelling
        /// before InitializeState has run resets a non-empty Path to the empty string.
        /// </summary>
        private string originalPath = string.Empty;
        private bool isPathRemote;
        /// <summary>
        /// Id of the node being configured. It is compared with folder owners and with the selected
        /// node to decide ownership and whether the folder name may be edited.
        /// </summary>
        private OverlayId configNodeId;
        /// <summary>
        /// Each collection is given a callback that raises the matching list notification, so
        /// bindings to NodeList and FolderList refresh when these are cleared or filled.
        /// </summary>
        private NotifyChangesCollection<NodeViewModel> nodeList;
        private NotifyChangesCollection<CloudFolderViewModel> folderList;
        /// <summary>
        /// Stays null until Done, a successful connection test or Cancel sets it.
        /// </summary>
        private bool? dialogResult;

        /// <summary>
        /// Combined with IsValid in the IsDoneEnabled getter, so Done stays disabled while the
        /// mapping is invalid even when this is true.
        /// </summary>
        private bool isDoneEnabled = true;
        private bool isTestInProgress;
        private string connectionTestStatusText = string.Empty;
        private bool showPathMappingWarning;
        private string pathMappingWarningText = string.Empty;
        /// <summary>
        /// Only the most recently started test worker is kept, and it is the one Cancel can reach.
        /// </summary>
        private BackgroundWorker connectionTestWorker;
        /// <summary>
        /// Result of the last connection test: null when no test has finished since
        /// InitializeState, otherwise the value Connect returned. It is written from the test
        /// thread and read by EvaluateContext and the completion handler.
        /// </summary>
        private bool? connectionSuccessful;

        /// <summary>
        /// Characters that SanitizeCloudFolderName strips from proposed cloud folder names.
        /// </summary>
        private static char[] invalidCloudFolderNameChars = new char[] { '/', '\\', ':' };

        private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(ShareFolderMappingViewModel));

        public ShareFolderMappingViewModel(SyncFolderMapping fm, NodeViewModel primaryNode, CloudFolderViewModel primaryFolder,
            Dictionary<NodeViewModel, IEnumerable<CloudFolderViewModel>> nodeFolderMap, OverlayId configNodeId)
        {
            // The commands wrap private methods; RemoveCommand is the only command left for the
            // owner to assign.
            BrowseCommand = new ViewModelCommand(execute => Browse());
            CancelCommand = new ViewModelCommand(execute => Cancel());
            DoneCommand = new ViewModelCommand(execute => Done());

            SyncFolderMapping = fm;
            // A nonzero RemoteFolderId means the mapping already points at a cloud folder. This
            // must be read before SelectedNodeIndex is set below, because selecting a folder
            // overwrites RemoteFolderId.
            IsExistingCloudFolder = SyncFolderMapping.RemoteFolderId != 0;
            // Local mapping state at construction. Together with IsExistingCloudFolder, it locks
            // the path and purpose for mappings that already exist on both sides.
            IsExistingMappedLocally = IsMappedLocally;

            ConnectionTestStatusText = Resources.ConnectionTestStatusInProgress;
            PathMappingWarningText = Resources.PathMappingInvalidText;

            this.configNodeId = configNodeId;
            this.nodeFolderMap = nodeFolderMap;
            this.primaryNode = primaryNode;
            this.primaryFolder = primaryFolder;
            // Keeps the mapping's RemoteFolderName in step with renames of the primary folder,
            // such as the automatic naming in Browse.
            this.primaryFolder.PropertyChanged += PrimaryFolderPropertyChanged;

            // The primary node is at index 0 of the initial list, followed by the map's keys in
            // dictionary order.
            nodeList = new NotifyChangesCollection<NodeViewModel>(() => OnPropertyChanged(NodeListPropertyName));
            nodeList.Add(this.primaryNode);
            if (this.nodeFolderMap != null)
            {
                foreach (NodeViewModel node in this.nodeFolderMap.Keys)
                {
                    nodeList.Add(node);
                }
            }

            // The folder list must exist before SelectedNodeIndex is set, since that setter clears
            // and refills it.
            folderList = new NotifyChangesCollection<CloudFolderViewModel>(() => OnPropertyChanged(FolderListPropertyName));

            // Selecting the primary node puts primaryFolder alone in the folder list and selects
            // it, which writes its id and name into the mapping.
            SelectedNodeIndex = 0;
            // Must follow the node selection, because the ownership check reads SelectedFolder,
            // which is the primary folder here. Setting the inferred purpose may also rebuild both
            // lists and change the selection.
            InitializeSyncPurpose();
            InitializeMoreInfos();

            // Created after purpose setup and before CheckPathForLocalOrRemote, which sets the
            // collector's IsApplicable flag.
            CredentialsCollector = new CredentialsCollectionViewModel();
            CredentialsCollector.ShowPassword = true;
            // No minimum password length, so an empty password is accepted.
            CredentialsCollector.MinimumPasswordLength = 0;
            CredentialsCollector.UserNameChanged += UserNameChanged;
            CredentialsCollector.PasswordChanged += PasswordChanged;
            CredentialsSettings credentials = SyncFolderMapping.Credentials;
            if (credentials != null && credentials.IsValid)
            {
                CredentialsCollector.UserName = credentials.UserName;
                CredentialsCollector.Password = credentials.Password;
            }
            else
            {
                SyncFolderMapping.Credentials = null; // Clear invalid credentials that would prevent validation
            }

            // The quota view model reads and writes CacheQuota through these delegates, so its
            // edits land directly in the mapping.
            PrivateCacheQuota = new QuotaViewModel(() => SyncFolderMapping.CacheQuota, (value) => SyncFolderMapping.CacheQuota = value);
            UpdatePrivateQuotaApplicability();

            // Classifies the initial path; a mapped drive or a sanitizable path may be rewritten
            // through the Path setter here.
            CheckPathForLocalOrRemote();
        }

        #region Properties

        #region Displayed Text

        public string SyncPurposeRestore { get { return Resources.SyncPurposeInstantRestore; } }
        public string SyncPurposeSharing { get { return Resources.SyncPurposeSharingCollaboration; } }

        #endregion

        public bool IsSyncPurposeRestore
        {
            get { return purpose == SyncPurpose.Restore; }
            set
            {
                // False writes are ignored; the purpose only changes when a flag is set to true.
                // Restore forces VSS off, and VSS applicability depends on the purpose, so it is
                // re-announced.
                if (value)
                {
                    Purpose = SyncPurpose.Restore;
                    EnableVss = false;
                    OnPropertyChanged(IsEnableVssApplicablePropertyName);
                }
            }
        }

        public bool IsSyncPurposeSharing
        {
            get { return purpose == SyncPurpose.Sharing; }
            set
            {
                if (value)
                {
                    // Sharing leaves EnableVss as it was, but VSS may become applicable again
                    // after leaving restore, so the flag is re-announced.
                    Purpose = SyncPurpose.Sharing;
                    OnPropertyChanged(IsEnableVssApplicablePropertyName);
                }
            }
        }

        public CredentialsCollectionViewModel CredentialsCollector { get; private set; }

        #region More info

        public InfoBubbleViewModel CloudFolderSelectionMoreInfo { get; private set; }

        public InfoBubbleViewModel LocalFolderSelectionMoreInfo { get; private set; }

        public InfoBubbleViewModel CredentialsMoreInfo { get; private set; }

        public InfoBubbleViewModel LocalCacheSelectionMoreInfo { get; private set; }

        public InfoBubbleViewModel VssMoreInfo { get; private set; }

        public InfoBubbleViewModel OwningDeviceMoreInfo { get; private set; }

        #endregion More info

        public SyncFolderMapping SyncFolderMapping { get; private set; }

        /// <summary>
        /// Returns a copy, so callers cannot change the internal list and each read sees a new list
        /// instance.
        /// </summary>
        public IList<NodeViewModel> NodeList { get { return new List<NodeViewModel>(nodeList); } }

        public IList<CloudFolderViewModel> FolderList { get { return new List<CloudFolderViewModel>(folderList); } }

        /// <summary>
        /// Filled once by InitializeSyncPurpose; no change notification is raised for it.
        /// </summary>
        public IList<SyncPurpose> AvailableSyncPurposes
        {
            get { return availableSyncPurposes; }
            private set { availableSyncPurposes = value; }
        }

        /// <summary>
        /// Must be assigned before BrowseCommand runs, since Browse uses it without a null check.
        /// </summary>
        public IFileDialogService FileDialogService { get; set; }
        public IViewModelCommand BrowseCommand { get; private set; }
        public IViewModelCommand RemoveCommand { get; set; }
        public IViewModelCommand CancelCommand { get; private set; }
        public IViewModelCommand DoneCommand { get; private set; }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (IsSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged(IsSelectedPropertyName);
                }
            }
        }

        /// <summary>
        /// A mapping that already had a cloud folder keeps it; this also makes
        /// UpdateCloudFolderSelectionLists return without touching the lists.
        /// </summary>
        public bool IsCloudFolderSelectionEditable { get { return !IsExistingCloudFolder; } }
        public int SelectedNodeIndex
        {
            get { return selectedNodeIndex; }
            set
            {
                // An index of -1 is ignored and the previous index is kept.
                if (value == -1)
                {
                    return;
                }
                // There is no equality check, so assigning the current index again still re-raises
                // these notifications and rebuilds the folder list.
                selectedNodeIndex = value;
                OnPropertyChanged(SelectedNodeIndexPropertyName);
                OnPropertyChanged(SelectedNodeNamePropertyName);
                OnPropertyChanged(IsValidPropertyName);
                // For the primary node, the folder index goes back to 0; for another node, the old
                // folder index is kept only when it still fits. For example, folder index 3 on a
                // node with 2 folders gives 0. A node with no folders also gives 0, which finds no
                // folder and clears the mapping's remote id and name. If SelectedNode is null, the
                // folder list stays empty and the mapping is left alone.
                folderList.Clear();

                if (SelectedNode != null)
                {
                    if (SelectedNode == primaryNode)
                    {
                        folderList.Add(primaryFolder);
                        SelectedFolderIndex = 0;
                    }
                    else
                    {
                        foreach (CloudFolderViewModel folder in nodeFolderMap[SelectedNode])
                        {
                            folderList.Add(folder);
                        }
                        SelectedFolderIndex = SelectedFolderIndex > folderList.Count - 1 ? 0 : SelectedFolderIndex;
                    }
                }
            }
        }

        public NodeViewModel SelectedNode
        {
            get
            {
                // Returns null for an out-of-range index, such as index 0 after the list was
                // emptied.
                if (SelectedNodeIndex < 0 || SelectedNodeIndex >= nodeList.Count)
                {
                    return null;
                }
                return nodeList[SelectedNodeIndex];
            }
        }

        public string SelectedNodeName
        {
            get
            {
                NodeViewModel n = SelectedNode;
                return n == null ? string.Empty : n.DisplayName;
            }
        }

        public int SelectedFolderIndex
        {
            get { return selectedFolderIndex; }
            set
            {
                if (value == -1)
                {
                    return;
                }
                // Writes through to the mapping: the selected folder's id and name, or 0 and an
                // empty name when the index finds no folder. 0 is the same value the constructor
                // treats as having no cloud folder.
                selectedFolderIndex = value;
                if (SelectedFolder != null)
                {
                    SelectedFolderName = SelectedFolder.Name;
                    SyncFolderMapping.RemoteFolderId = SelectedFolder.Id;
                }
                else
                {
                    SelectedFolderName = string.Empty;
                    SyncFolderMapping.RemoteFolderId = 0;
                }
                OnPropertyChanged(SelectedFolderIndexPropertyName);
                OnPropertyChanged(IsFolderNameEditablePropertyName);
                OnPropertyChanged(IsValidPropertyName);
            }
        }

        public CloudFolderViewModel SelectedFolder
        {
            get
            {
                if (SelectedFolderIndex < 0 || SelectedFolderIndex >= folderList.Count)
                {
                    return null;
                }
                return folderList[SelectedFolderIndex];
            }
        }

        public string SelectedFolderName
        {
            // Reads the mapping rather than SelectedFolder, so it reflects whatever
            // SelectedFolderIndex or a primary folder rename wrote last.
            get { return SyncFolderMapping.RemoteFolderName; }
            private set
            {
                SyncFolderMapping.RemoteFolderName = value;
                OnPropertyChanged(SelectedFolderNamePropertyName);
            }
        }

        /// <summary>
        /// Only the node being configured may have its folder name edited; the flag is raised from
        /// SelectedFolderIndex, since it changes with the node selection.
        /// </summary>
        public bool IsFolderNameEditable { get { return SelectedNode != null && SelectedNode.Id == configNodeId; } }

        public string Path
        {
            get { return SyncFolderMapping.LocalPath; }
            // No equality check, so every assignment re-raises, reclassifies and re-validates.
            // CheckPathForLocalOrRemote may assign Path again in UNC or sanitized form,
            // re-entering this setter, so EvaluateContext then runs for both the inner and the
            // outer assignment.
            set
            {
                SyncFolderMapping.LocalPath = value;
                OnPropertyChanged(PathPropertyName);
                OnPropertyChanged(IsValidPropertyName);
                CheckPathForLocalOrRemote();
                EvaluateContext();
            }
        }

        /// <summary>
        /// Locked only when the mapping existed both in the cloud and locally at construction.
        /// </summary>
        public bool IsLocalFolderEditable { get { return !IsExistingCloudFolder || !IsExistingMappedLocally; } }

        public SyncPurpose Purpose
        {
            get { return purpose; }
            // No equality check. Each assignment re-derives Direction and, when cloud folder
            // selection is editable, rebuilds the node and folder lists and resets the node
            // selection to index 0.
            set
            {
                purpose = value;
                OnPropertyChanged(PurposePropertyName);
                OnPropertyChanged(PurposeDescriptionPropertyName);
                OnPropertyChanged(IsSyncPurposeRestorePropertyName);
                OnPropertyChanged(IsSyncPurposeSharingPropertyName);
                UpdateSyncDirection();
                UpdateCloudFolderSelectionLists();
            }
        }

        /// <summary>
        /// Same rule as IsLocalFolderEditable.
        /// </summary>
        public bool IsPurposeEditable { get { return !IsExistingCloudFolder || !IsExistingMappedLocally; } }

        public string PurposeDescription
        {
            get
            {
                switch (Purpose)
                {
                    case SyncPurpose.Disaster:
                        return Resources.SyncPurposeDisasterProtectionDescription;
                    case SyncPurpose.Restore:
                        return Resources.SyncPurposeInstantRestoreDescription;
                    case SyncPurpose.Sharing:
                        return Resources.SyncPurposeSharingCollaborationDescription;
                }
                // Returns null for purpose values without a description.
                return null;
            }
        }

        public SyncFolderDirection Direction
        {
            get { return SyncFolderMapping.Direction; }
            private set
            {
                // Only UpdateSyncDirection sets this. Cache selection applicability depends on the
                // direction, so it is re-announced.
                if (value != Direction)
                {
                    SyncFolderMapping.Direction = value;
                    OnPropertyChanged(DirectionPropertyName);
                    OnPropertyChanged(IsLocalCacheSelectionApplicablePropertyName);
                }
            }
        }

        public string DirectionDescription
        {
            get
            {
                switch (Direction)
                {
                    case SyncFolderDirection.UploadAndDownload:
                        return Resources.SyncDirectionDownUp;
                    case SyncFolderDirection.DownloadOnly:
                        return Resources.SyncDirectionDownOnly;
                    case SyncFolderDirection.UploadOnly:
                        return Resources.SyncDirectionUpOnly;
                    // Unlisted directions fall back to the upload-and-download text.
                    default:
                        return Resources.SyncDirectionDownUp;
                }
            }
        }

        public bool EnableVss
        {
            get { return SyncFolderMapping.VssEnabled; }
            set
            {
                if (value != EnableVss)
                {
                    SyncFolderMapping.VssEnabled = value;
                    OnPropertyChanged(EnableVssPropertyName);
                }
            }
        }

        public SyncFolderCache LocalCacheSelection
        {
            get { return SyncFolderMapping.Cache; }
            set
            {
                // No equality check; private quota applicability is recomputed on every
                // assignment.
                SyncFolderMapping.Cache = value;
                OnPropertyChanged(LocalCacheSelectionPropertyName);
                UpdatePrivateQuotaApplicability();
            }
        }

        public QuotaViewModel PrivateCacheQuota { get; private set; }

        public bool IsValid
        {
            get
            {
                // Requires a selected node and folder, and a local path that ViewModelUtils
                // accepts as mapped.
                return IsMappedInCloud && IsMappedLocally;
            }
        }

        public bool IsMappedInCloud
        {
            get
            {
                return SelectedNode != null && SelectedFolder != null;
            }
        }

        public bool IsMappedLocally
        {
            get
            {
                return ViewModelUtils.IsFolderMappedLocally(Path, Resources.CloudFolderNoLocalMapping);
            }
        }

        public bool IsPathRemote
        {
            get { return isPathRemote; }
            set
            {
                if (value != isPathRemote)
                {
                    isPathRemote = value;
                    OnPropertyChanged(IsPathRemotePropertyName);
                    OnPropertyChanged(IsEnableVssApplicablePropertyName);
                }
            }
        }

        public bool IsEnableVssApplicable
        {
            get
            {
                // VSS is offered only for local paths outside the restore purpose.
                return !IsPathRemote && !IsSyncPurposeRestore;
            }
        }

        public bool IsLocalCacheSelectionApplicable
        {
            // UpdateSyncDirection maps the restore purpose to DownloadOnly, so restore mappings
            // have no cache choice.
            get { return Direction != SyncFolderDirection.DownloadOnly; }
        }

        public bool IsExistingCloudFolder { get; private set; }
        public bool IsExistingMappedLocally { get; private set; }

        public bool? DialogResult
        {
            get { return dialogResult; }
            set
            {
                dialogResult = value;
                // Resetting to null raises nothing, so InitializeState can clear a previous result
                // without notifying listeners.
                if (dialogResult.HasValue)
                {
                    OnPropertyChanged(DialogResultPropertyName);
                }
            }
        }

        public bool IsDoneEnabled
        {
            // isDoneEnabled alone is not enough, because an invalid mapping keeps Done disabled.
            get { return isDoneEnabled && IsValid; }
            set
            {
                // No equality check, so every assignment raises the notification.
                isDoneEnabled = value;
                OnPropertyChanged(IsDoneEnabledPropertyName);
            }
        }

        public bool IsTestInProgress
        {
            get { return isTestInProgress; }
            set
            {
                // Set from the test's DoWork handler, so this notification is raised on the
                // BackgroundWorker's thread rather than the thread that started the test.
                isTestInProgress = value;
                OnPropertyChanged(IsTestInProgressPropertyName);
            }
        }

        public string ConnectionTestStatusText
        {
            get { return connectionTestStatusText; }
            set
            {
                if (value != connectionTestStatusText)
                {
                    connectionTestStatusText = value;
                    OnPropertyChanged(ConnectionTestStatusTextPropertyName);
                }
            }
        }

        public string PathMappingWarningText
        {
            get { return pathMappingWarningText; }
            set
            {
                if (value != pathMappingWarningText)
                {
                    pathMappingWarningText = value;
                    OnPropertyChanged(PathMappingWarningTextPropertyName);
                }
            }
        }

        public bool ShowPathMappingWarning
        {
            get { return showPathMappingWarning; }
            set
            {
                if (value != showPathMappingWarning)
                {
                    showPathMappingWarning = value;
                    OnPropertyChanged(ShowPathMappingWarningPropertyName);
                }
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Call before each showing of the dialog. It forgets the previous test result and close
        /// result, hides the warning, and records the Path that Cancel will restore.
        /// </summary>
        public void InitializeState()
        {
            // dialog re-use initialization here
            connectionSuccessful = null;
            ShowPathMappingWarning = false;
            DialogResult = null;
            originalPath = Path;
        }

        public bool IsFolderOwnedByThisNode(bool allowNewFolders = false)
        {
            // Strict mode, the default, needs the folder's owner to equal configNodeId and not be
            // the default id. With allowNewFolders, a folder whose owner is still the default id
            // also counts. For example, a default owner gives false by default and true with
            // allowNewFolders. With no selected folder, the result is false.
            if (SelectedFolder != null)
            {
                OverlayId folderOwnerId = SelectedFolder.OwnerId;
                if (allowNewFolders)
                {
                    return folderOwnerId == configNodeId || folderOwnerId == default(OverlayId);
                }
                else
                {
                    return folderOwnerId == configNodeId && folderOwnerId != default(OverlayId);
                }
            }
            return false;
        }

        public void Cancel()
        {
            // Cancellation is only requested here; DoWork notices it at its next poll.
            if (connectionTestWorker != null && connectionTestWorker.IsBusy && connectionTestWorker.WorkerSupportsCancellation)
            {
                connectionTestWorker.CancelAsync();
            }

            // Going through the Path setter reclassifies and re-validates the restored path.
            if (originalPath != Path)
            {
                Path = originalPath;
            }

            DialogResult = false;
        }

        public void Done()
        {  
            // Remote paths are not accepted directly; the dialog result comes later from the
            // connection test's completion handler. An empty path skips this check and is judged
            // by IsPathValid.
            if (!string.IsNullOrEmpty(Path) && ViewModelUtils.IsPathRemote(Path))
            {
                TestConnection();
                return;
            }

            // Local paths must pass IsPathValid; otherwise the warning shows and no result is set.
            if (!ViewModelUtils.IsPathValid(Path))
            {
                ShowPathMappingWarning = true;
                return;
            }

            ShowPathMappingWarning = false;
            DialogResult = true;
        }

        #endregion Methods

        #region Helper methods

        /// <summary>
        /// Removes, rather than replaces, each character in invalidCloudFolderNameChars. For
        /// example, "a/b:c" becomes "abc", and a name made only of such characters becomes empty. A
        /// null name throws when its Length is read.
        /// </summary>
        internal static string SanitizeCloudFolderName(string proposedName)
        {
            StringBuilder builder = new StringBuilder(proposedName.Length);
            
            for (int i = 0; i < proposedName.Length; i++)
            {
                bool hasInvalidChar = false;
                for (int j = 0; j < invalidCloudFolderNameChars.Length; j++)
                {
                    if (invalidCloudFolderNameChars[j] == proposedName[i])
                    {
                        hasInvalidChar = true;
                        break;
                    }
                }
                if (!hasInvalidChar)
                {
                    builder.Append(proposedName[i]);
                }
            }

            return builder.ToString();
        }

        private void EvaluateContext()
        {
            bool isWarningNeeded = false;

            isWarningNeeded = !ViewModelUtils.IsPathValid(Path);

            // The connection-failed text is chosen for a remote path once any test has finished,
            // even a successful one; otherwise the generic invalid-path text is used.
            if (ViewModelUtils.IsPathRemote(Path) && connectionSuccessful != null)
            {
                PathMappingWarningText = Resources.PathMappingConnectionFailedText;
            }
            else
            {
                PathMappingWarningText = Resources.PathMappingInvalidText;
            }

            // The warning shows for an invalid path or a failed last test; a test without a result
            // (null) adds nothing. Done enablement follows path validity only.
            ShowPathMappingWarning = isWarningNeeded || (connectionSuccessful != null && connectionSuccessful == false);
            IsDoneEnabled = !isWarningNeeded;
        }

        private void Browse()
        {
            FileDialogService.Description = Resources.CloudFolderBrowseDialogDescription;
            
            // A false return leaves everything unchanged.
            if (FileDialogService.FolderBrowserDialog())
            {
                // The chosen path goes through the Path setter, so it may be rewritten, for
                // example from a mapped drive to UNC form, before the name below is taken from it.
                Path = FileDialogService.Path;

                // Automatic naming happens only for this node's folder and only while the name was
                // not typed by hand.
                if (SelectedFolder != null && IsFolderNameEditable && !SelectedFolder.ManualName)
                {
                    // The last path segment becomes the name; for example, a path ending in
                    // "Photos" yields "Photos".
                    DirectoryInfo dInfo = new DirectoryInfo(Path);
                    SelectedFolder.Name = SanitizeCloudFolderName(dInfo.Name);
                    // Reset after the assignment keeps the name marked as automatic, so a later
                    // browse may replace it again.
                    SelectedFolder.ManualName = false;

                    // Runs OnPropertyChanged for IsFolderNameEditable, which will trigger an update of SelectedFolderName
                    SelectedNodeIndex = SelectedNodeIndex;
                }
            }
        }

        private void TestConnection()
        {
            
            // A new worker is created for each test, with cancellation enabled so Cancel can stop
            // it. The argument passed below is not read by DoWork, which uses sender instead.
            connectionTestWorker = new BackgroundWorker();
            connectionTestWorker.WorkerSupportsCancellation = true;
            connectionTestWorker.DoWork += new DoWorkEventHandler(TestConnection_DoWork);
            connectionTestWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(TestConnection_RunWorkerCompleted);
            connectionTestWorker.RunWorkerAsync(this);   
        }

        private void TestConnection_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a BackgroundWorker thread. The blocking Connect call runs on its own thread
            // so this loop can watch for cancellation every 500 ms.
            BackgroundWorker bw = sender as BackgroundWorker;

            // Run the test
            NetworkResourceConnection networkingTool = null;
            // These flags are raised from this worker thread.
            IsTestInProgress = true;
            IsDoneEnabled = false;
            ShowPathMappingWarning = false;
            Thread workerThread = new Thread(() =>
            {
                networkingTool = new NetworkResourceConnection();

                // Writes connectionSuccessful directly; the completion handler reads it after this
                // method ends.
                connectionSuccessful = networkingTool.Connect(Path, CredentialsCollector.UserName, CredentialsCollector.Password);
            })
            {
                // A background thread does not keep the process alive if the application exits
                // mid-test.
                IsBackground = true
            };
                       
            workerThread.Start();

            // check for cancel request, ping this thread if the thread has gone away
            while (workerThread.IsAlive)
            {
                // If cancellation comes before the inner thread has created the connection,
                // nothing is cancelled here, and that thread runs on until Connect returns, still
                // setting connectionSuccessful.
                if ( bw.CancellationPending )
                {
                    // Only clean up the connection early here. If cancel is not called then the connection is already
                    // disposed of. The procedure is not safe for multiple calls so cancel is left as the only 
                    // caller.
                    if (networkingTool != null)
                    {
                        networkingTool.Cancel(Path);
                        networkingTool.Dispose();
                        networkingTool = null;
                    }
                    // Marks the run cancelled. The completion handler still runs, but it does not
                    // look at Cancelled, only at connectionSuccessful.
                    e.Cancel = true;
                    return;
                }
                // Cancellation is therefore noticed up to about 500 ms late.
                Thread.Sleep(500);
            }            
        }

        private void TestConnection_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs after DoWork ends, whether it finished or was cancelled. Success closes with
            // true; a failure or a missing result shows the warning.
            if (connectionSuccessful != null && (bool)connectionSuccessful)
            {
                DialogResult = true;
                ShowPathMappingWarning = false; // In case we had already tested and showed the warning
            }
            else
            {
                ShowPathMappingWarning = true;
            }

            IsTestInProgress = false;
            IsDoneEnabled = true; // Allow the tray to constantly test the path to see if it resolves
            // Runs last and can override the lines above. For an invalid path it disables Done
            // again. After a cancelled test whose result is still null, with a valid path, it
            // hides the warning shown above.
            EvaluateContext();
        }

        private void PrimaryFolderPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The literal must match the folder view model's Name property; other property changes
            // are ignored.
            if (e.PropertyName == "Name")
            {
                SelectedFolderName = primaryFolder.Name;
            }
        }
        
        private void UserNameChanged(object sender, EventArgs e)
        {
            // Each credential change creates the credentials object if needed, writes the value,
            // then drops the object again when both fields are empty. For example, typing a user
            // name and deleting it again with no password leaves Credentials null.
            EnsureCredentialsExistOnModel();
            SyncFolderMapping.Credentials.UserName = CredentialsCollector.UserName;
            ClearCredentialsFromModelIfNeeded();
        }

        private void PasswordChanged(object sender, EventArgs e)
        {
            EnsureCredentialsExistOnModel();
            SyncFolderMapping.Credentials.Password = CredentialsCollector.Password;
            ClearCredentialsFromModelIfNeeded();
        }

        private void EnsureCredentialsExistOnModel()
        {
            if (SyncFolderMapping.Credentials == null)
            {
                SyncFolderMapping.Credentials = new CredentialsSettings();
            }
        }

        private void ClearCredentialsFromModelIfNeeded()
        {
            // For now, don't bother storing empty credentials
            CredentialsSettings credentials = SyncFolderMapping.Credentials;
            if (credentials != null && string.IsNullOrEmpty(credentials.UserName) && string.IsNullOrEmpty(credentials.Password))
            {
                SyncFolderMapping.Credentials = null;
            }
        }

        /// <summary>
        /// Given the path, determines if the path is remote or local, and sets properties accordingly.
        /// Also updates the path if it is in a different form, which will trigger a UI update.
        /// </summary>
        private void CheckPathForLocalOrRemote()
        {
            string validPath = Path;
            // The sanitized form is used for the remote check even when Path is not rewritten, so
            // remote paths keep their original text.
            bool pathContainsInvalidCharactersAndCanBeSanitized = ViewModelUtils.PathContainsInvalidCharacters(validPath);

            if (pathContainsInvalidCharactersAndCanBeSanitized)
            {
                // Replace invalid characters
                validPath = ViewModelUtils.ReplaceInvalidPathCharacters(validPath);
            }

            IsPathRemote = ViewModelUtils.IsPathRemote(validPath);

            if (!IsPathRemote)
            {
                // A mapped drive is stored in its UNC form. The Path setter then runs this method
                // again, which classifies the new path.
                if (ViewModelUtils.IsPathMappedDrive(validPath))
                {
                    Path = ViewModelUtils.GetUncPath(validPath);
                }
                else if (pathContainsInvalidCharactersAndCanBeSanitized)
                {
                    // A local path that needed sanitizing is stored sanitized; if neither case
                    // applies, Path is left as entered.
                    Path = validPath;
                }
            }

            // Credentials are only collected for remote paths.
            CredentialsCollector.IsApplicable = IsPathRemote;
            if (!IsEnableVssApplicable)
            {
                EnableVss = false; // UNC paths do not support VSS
            }
        }

        private void UpdatePrivateQuotaApplicability()
        {
            // Only the private cache uses a quota.
            PrivateCacheQuota.IsApplicable = LocalCacheSelection == SyncFolderCache.Private;
        }

        private void InitializeMoreInfos()
        {
            #region cloud and local folder selection
            
            // Each help bubble is an information bubble with fixed resource text; none of them
            // depends on other state.
            CloudFolderSelectionMoreInfo = new InfoBubbleViewModel();
            CloudFolderSelectionMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.Information;
            CloudFolderSelectionMoreInfo.Message = Resources.CloudFoldersPageCloudFolderSelectionMoreInfo;

            LocalFolderSelectionMoreInfo = new InfoBubbleViewModel();
            LocalFolderSelectionMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.Information;
            LocalFolderSelectionMoreInfo.Message = Resources.CloudFoldersPageLocalFolderSelectionMoreInfo;
            #endregion

            #region credentials
            CredentialsMoreInfo = new InfoBubbleViewModel();
            CredentialsMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.Information;
            CredentialsMoreInfo.Message = Resources.AlternateCredentialsMoreInfo;
            #endregion

            #region cache selection
            LocalCacheSelectionMoreInfo = new InfoBubbleViewModel();
            LocalCacheSelectionMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.Information;
            LocalCacheSelectionMoreInfo.Message = Resources.CloudFoldersPageLocalCacheSelectionMoreInfo;
            #endregion

            #region vss

            VssMoreInfo = new InfoBubbleViewModel();
            VssMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.Information;
            VssMoreInfo.Message = Resources.CloudFoldersPageVssMoreInfo;

            #endregion

            #region device selection
            OwningDeviceMoreInfo = new InfoBubbleViewModel();
            OwningDeviceMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.Information;
            OwningDeviceMoreInfo.Message = Resources.OwningDeviceMoreInfo;
            #endregion
        }

        private void InitializeSyncPurpose()
        {
            // The purpose options depend on the folder. An existing folder owned by this node
            // offers Disaster only, and an existing folder owned elsewhere offers Restore and
            // Sharing. A new folder with other nodes in the map offers all three; otherwise only
            // Disaster is offered. The ownership check is strict, so a folder whose owner is still
            // the default id counts as not owned.
            AvailableSyncPurposes = new List<SyncPurpose>();
            bool isThisNodeOwnFolder = IsFolderOwnedByThisNode();
            // Comparing with false this way is the same as testing true.
            if (IsExistingCloudFolder && isThisNodeOwnFolder != false)
            {
                AvailableSyncPurposes.Add(SyncPurpose.Disaster);
            }
            else if (IsExistingCloudFolder && !isThisNodeOwnFolder)
            {
                AvailableSyncPurposes.Add(SyncPurpose.Restore);
                AvailableSyncPurposes.Add(SyncPurpose.Sharing);
            }
            else if (nodeFolderMap != null && nodeFolderMap.Count > 0)
            {
                AvailableSyncPurposes.Add(SyncPurpose.Disaster);
                AvailableSyncPurposes.Add(SyncPurpose.Restore);
                AvailableSyncPurposes.Add(SyncPurpose.Sharing);
            }
            else
            {
                AvailableSyncPurposes.Add(SyncPurpose.Disaster);
            }

            // The purpose is inferred from ownership and the mapping's stored Direction. For
            // example, an unowned folder stored as UploadAndDownload becomes Sharing, which
            // rebuilds the lists from the map's nodes when the cloud folder is new. An unowned
            // folder stored as UploadOnly falls through to the logged default.
            if (isThisNodeOwnFolder)
            {
                Purpose = SyncPurpose.Disaster;
            }
            else if (!isThisNodeOwnFolder && Direction == SyncFolderDirection.DownloadOnly)
            {
                Purpose = SyncPurpose.Restore;
            }
            else if (!isThisNodeOwnFolder && Direction == SyncFolderDirection.UploadAndDownload)
            {
                Purpose = SyncPurpose.Sharing;
            }
            else
            {
                // Failsafe in case something's wrong
                SyncPurpose defaultPurpose = SyncPurpose.Disaster;
                log.WarnFormat("Unable to infer sync purpose, defaulting to {0}.  OwnFolder={1}, Direction={2}", defaultPurpose, isThisNodeOwnFolder, Direction);
                Purpose = defaultPurpose;
            }
        }

        private void UpdateSyncDirection()
        {
            // Disaster and Sharing upload and download, while Restore only downloads; other
            // purposes leave Direction as it was.
            switch (Purpose)
            {
                case SyncPurpose.Disaster:
                    Direction = SyncFolderDirection.UploadAndDownload;
                    break;
                case SyncPurpose.Restore:
                    Direction = SyncFolderDirection.DownloadOnly;
                    break;
                case SyncPurpose.Sharing:
                    Direction = SyncFolderDirection.UploadAndDownload;
                    break;
            }
        }

        private void UpdateCloudFolderSelectionLists()
        {
            // Existing cloud folders keep their fixed selection.
            if (!IsCloudFolderSelectionEditable)
            {
                return;
            }

            // Filter cloud folder list for mapping context
            nodeList.Clear();
            folderList.Clear();
            // Disaster offers only the primary node and folder, while Restore and Sharing offer
            // only nodes from the map. With a null or empty map, those two leave both lists empty,
            // SelectedNode null and IsValid false.
            switch (Purpose)
            {
                case SyncPurpose.Disaster:
                    nodeList.Add(primaryNode);
                    folderList.Add(primaryFolder);
                    // Setting the index clears and refills the folder list, so the folder added
                    // just above is replaced by the same primary folder.
                    SelectedNodeIndex = 0;
                    break;
                case SyncPurpose.Restore:
                case SyncPurpose.Sharing:
                    if (nodeFolderMap != null)
                    {
                        foreach (NodeViewModel n in nodeFolderMap.Keys)
                        {
                            nodeList.Add(n);
                        }
                    }
                    SelectedNodeIndex = 0;
                    break;
            }
        }

        #endregion Helper methods
    }
}
