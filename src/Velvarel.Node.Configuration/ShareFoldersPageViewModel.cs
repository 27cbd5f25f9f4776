/*
 * Builds and maintains the folder share mappings shown on one configuration page, backed by
 * Model.NodeSettings.Sync.FolderMappings. When model discovery completes, it rebuilds the mapping
 * view models from the saved mappings, keeping only Share and Import purposes. It also builds a
 * map from other nodes to the cloud folders they own. Adding, editing and removing go through the
 * settings and confirmation dialog services, and each add or remove changes both the settings list
 * and the observable collection. Every property change on a mapping or its cloud folder re-runs
 * EvaluateContext, which recomputes Applicable, Valid and the local path warning.
 */
using log4net;
using Velvarel.Core;
using Velvarel.Node.Application;
using Velvarel.Node.Configuration.Properties;
using SC = Velvarel.Control.Client.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Globalization;

namespace Velvarel.Node.Configuration
{
    /// <summary>
    /// The ViewModel for the ShareFolders page
    /// </summary>
    public class ShareFoldersPageViewModel : ConfigPageViewModel
    {
        public const string IntendToShareFoldersPropertyName = "IntendToShareFolders";
        public const string ShareFoldersPropertyName = "ShareFolders";
        public const string SelectedMappingPropertyName = "SelectedMapping";

        /// <summary>
        /// Filled only by discovery, with other nodes that have a sync node and own at least one
        /// folder. Its count decides whether the page is applicable, and it is handed to mappings
        /// created through AddNewMapping; mappings loaded from settings receive null instead.
        /// </summary>
        private Dictionary<NodeViewModel, IEnumerable<CloudFolderViewModel>> nodeFolderMap;        
        /// <summary>
        /// Returns a new list on each read, so callers cannot alter the backing collection; changes
        /// must go through shareFolders for the change notification to fire.
        /// </summary>
        public IList<ShareFolderMappingViewModel> ShareFolders { get { return new List<ShareFolderMappingViewModel>(shareFolders); } }
        private NotifyChangesCollection<ShareFolderMappingViewModel> shareFolders;
        public IFileDialogService FileDialogService { get; set; } 
        public IConfirmationDialogService ConfirmationDialogService { get; set; }
        public IShareFolderMappingSettingsDialogService ShareFolderMappingSettingsDialogService { get; private set; }
        public IViewModelCommand AddNewMappingCommand { get; private set; }
        public IViewModelCommand EditMappingCommand { get; private set; }
        public InfoBubbleViewModel IntroInfo { get; private set; }

        private ShareFolderMappingViewModel selectedMapping;
        public ShareFolderMappingViewModel SelectedMapping
        {
            get
            {
                return selectedMapping;
            }
            // Besides raising the property change, this tells EditMappingCommand to re-query
            // CanEditMapping, because the edit button depends on a non-null selection.
            private set
            {
                if (value != selectedMapping)
                {
                    selectedMapping = value;
                    OnPropertyChanged(SelectedMappingPropertyName);
                    EditMappingCommand.OnCanExecuteChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Incremented before use, so the first new folder in a session is numbered 1; nothing in
        /// this class resets it.
        /// </summary>
        private int newFolderCounter;
        /// <summary>
        /// Set to false by AddNewMapping(fm) and to true by EditMapping, and read by
        /// ShowSettingsDialogForMapping to decide what a cancelled dialog means.
        /// </summary>
        private bool isEdit;

        public const string ShowLocalPathWarningPropertyName = "ShowLocalPathWarning";
        public string LocalPathWarningText { get; set; }
        private bool showLocalPathWarning;

        /// <summary>
        /// The dispatcher is optional. The final EvaluateContext runs with empty collections, so
        /// Applicable stays false until discovery fills nodeFolderMap.
        /// </summary>
        public ShareFoldersPageViewModel(IMachineConfigModel model, IShareFolderMappingSettingsDialogService settingsDialogService, IDispatcherService dispatcher = null)
            : base(model)
        {
            DisplayName = Resources.ShareFoldersPageName;
            LocalPathWarningText = Resources.PathMappingInvalidText;
            IntroInfo = new InfoBubbleViewModel { InfoType = InfoBubbleViewModel.InfoBubbleType.Warning, Message = Resources.ShareFoldersPageMoreInfo };
            DispatcherService = dispatcher;
            ShareFolderMappingSettingsDialogService = settingsDialogService;

            // The callback raises the ShareFolders change so that bindings re-read the copied
            // list.
            shareFolders = new NotifyChangesCollection<ShareFolderMappingViewModel>(() => { OnPropertyChanged(ShareFoldersPropertyName); });
            nodeFolderMap = new Dictionary<NodeViewModel, IEnumerable<CloudFolderViewModel>>();
            AddNewMappingCommand = new ViewModelCommand((execute) => AddNewMapping());
            // The edit command is enabled only while SelectedMapping is non-null.
            EditMappingCommand = new ViewModelCommand((execute) => EditMapping(), (canExecute) => CanEditMapping());
            EvaluateContext();
        }

        public bool ShowLocalPathWarning
        {
            get
            {
                return showLocalPathWarning;
            }
            set
            {
                if (value != showLocalPathWarning)
                {
                    showLocalPathWarning = value;
                    OnPropertyChanged(ShowLocalPathWarningPropertyName);
                }
            }
        }

        /// <summary>
        /// Recomputes applicability and validity each time the page is activated, because the model
        /// may have changed since the last evaluation.
        /// </summary>
        public override void OnActivated()
        {
            EvaluateContext();
        }

        protected override void EvaluateContext()
        {            
            bool hasOtherVelvarelNodes = false;
            bool hasInvalidLocalPath = false;

            if (Model.ExistingNodes != null && Model.ExistingNodes.Any())
            {
                foreach (SC.Node node in Model.ExistingNodes)
                {
                    // Any existing node whose Id differs from this node's Id counts, so a list
                    // holding only this node leaves the flag false.
                    if (Model.NodeSettings.NodeId != node.Id) // Other Velvarel node
                    {
                        hasOtherVelvarelNodes = true;
                    }
                }
            }
            
            // Also check if any of the local paths are empty
            if (shareFolders.Count > 0)
            {
                foreach (ShareFolderMappingViewModel cloudFolder in shareFolders)
                {
                    // Stops at the first mapping whose Path fails IsPathValid; a single bad path
                    // is enough to show the warning and to make the page invalid below.
                    if (!ViewModelUtils.IsPathValid(cloudFolder.Path))
                    {
                        hasInvalidLocalPath = true;
                        break;
                    }
                }
            }
            ShowLocalPathWarning = hasInvalidLocalPath;

            // True only after discovery has found at least one other node owning folders.
            bool hasFoldersForSharing = nodeFolderMap != null && nodeFolderMap.Count > 0;

            // Proceed only if all folder mappings have boths local and cloud folders
            bool hasInvalidFolder = (shareFolders.Count > 0) &&
                                    !shareFolders.Any(cloudFolder => !cloudFolder.IsMappedInCloud) &&
                                    shareFolders.Any(cloudFolder => cloudFolder.IsMappedLocally) &&
                                    (!shareFolders.Where(cloudFolder => cloudFolder.IsFolderOwnedByThisNode(false))
                                                    .GroupBy(cloudFolder => cloudFolder.SelectedFolder.Name, StringComparer.InvariantCultureIgnoreCase)
                                                    .Any(group => group.Count() > 1)) &&
                                    (!shareFolders.Where(IsFolderCreated).GroupBy(cloudFolder => cloudFolder.SelectedFolder.Id).Any(group => group.Count() > 1));
            
            // Applicable needs the Host bit set in NodeTypes, another node present and foreign
            // folders available. For example, Host set with two existing nodes, one being this
            // node, gives hasOtherVelvarelNodes true, but the page still stays inapplicable while
            // nodeFolderMap is empty.
            Applicable = (Model.NodeTypes & NodeTypes.Host) == NodeTypes.Host && hasOtherVelvarelNodes && hasFoldersForSharing;
            // The combined flag above is true when there is at least one mapping, every mapping is
            // mapped in the cloud, at least one is mapped locally, no two folders owned by this
            // node share a name ignoring case ("Docs" and "docs" clash), and no two created
            // folders share an Id. That flag only matters when the settings list is empty; an
            // invalid local path always makes the page invalid.
            Valid = !hasInvalidLocalPath && ((Model.NodeSettings.Sync.FolderMappings.Count > 0) || hasInvalidFolder);
        }

        /// <summary>
        /// Rebuilds nothing when the model reports an error, so the previous lists stay. Otherwise
        /// both collections are cleared first, so repeated discovery does not duplicate entries.
        /// </summary>
        protected override void ModelDiscoveryCompletedHandler(object sender, EventArgs e)
        {
            if (!Model.IsError) // Sync Mappings
            {
                shareFolders.Clear();
                nodeFolderMap.Clear();
                if (Model.NodeSettings.Sync.FolderMappings.Count > 0)
                {
                    List<SyncFolderMapping> invalidMappings = new List<SyncFolderMapping>();
                    foreach (SyncFolderMapping mapping in Model.NodeSettings.Sync.FolderMappings)
                    {
                        // A mapping whose cloud folder cannot be resolved is skipped but stays in
                        // the settings, unlike a mapping whose owner node is unknown.
                        SC.Folder cloudFolder = Model.GetCloudFolder(mapping);
                        if (cloudFolder == null) continue;

                        // SingleOrDefault throws if two existing nodes share the owner Id, and
                        // returns null if none matches.
                        NodeViewModel selectedNodeViewModel = Model.ExistingNodes.Where(node => node.Id == cloudFolder.OwnerNodeId)
                                                                    .Select(node => new NodeViewModel(node))
                                                                    .SingleOrDefault();
                        // Collected rather than removed here, because removing from FolderMappings
                        // while the foreach enumerates it would throw.
                        if (selectedNodeViewModel == null) // Could not resolve a node, so mark it for removal
                        {
                            invalidMappings.Add(mapping);
                            continue;
                        }
                        
                        selectedNodeViewModel.DisplayName = GetNodeDisplayName(selectedNodeViewModel);
                        var selectedFolderViewModel = new CloudFolderViewModel(cloudFolder);
                        // The nested try blocks dispose each view model if a later step fails
                        // before the mapping is stored in the collection, then rethrow the
                        // original exception.
                        try
                        {
                            selectedFolderViewModel.PropertyChanged += CloudFolderMappingPropertyChanged;
                            var share = new ShareFolderMappingViewModel(mapping, selectedNodeViewModel, selectedFolderViewModel, null, Model.NodeSettings.NodeId);
                            try
                            {
                                // An empty saved local path is shown as the "no local mapping"
                                // resource text.
                                share.Path = string.IsNullOrEmpty(mapping.LocalPath) ? Resources.CloudFolderNoLocalMapping : mapping.LocalPath;
                                share.FileDialogService = FileDialogService;
                                share.RemoveCommand = new ViewModelCommand(executeParam => RemoveMapping(executeParam));
                                
                                // Only Share and Import mappings are listed; others are disposed
                                // at once but keep their entry in the settings.
                                if (share.Purpose.Equals(SyncPurpose.Share) || share.Purpose.Equals(SyncPurpose.Import))
                                {
                                    share.PropertyChanged += CloudFolderMappingPropertyChanged;
                                    shareFolders.Add(share);
                                }
                                else
                                {
                                    share.Dispose();
                                }
                            }
                            catch
                            {
                                share.Dispose();
                                throw;
                            }
                        }
                        catch
                        {
                            selectedFolderViewModel.Dispose();
                            throw;
                        }
                    }
                    // Perform any pending removals
                    foreach (var invalidMapping in invalidMappings)
                    {
                        // Each invalid mapping came from this same list, so IndexOf finds it.
                        Model.NodeSettings.Sync.FolderMappings.RemoveAt(Model.NodeSettings.Sync.FolderMappings.IndexOf(invalidMapping));
                    }
                }
                // Lists other nodes that have a sync node, ordered by customer name; a node
                // without a matching customer sorts under an empty string and so comes first.
                foreach (var selectedNodeViewModel in Model.ExistingNodes.Where(node => node.Id != Model.NodeSettings.NodeId && node.SyncNode != null)
                                                                            .OrderBy(node => {
                                                                                                var customer = Model.Customers.SingleOrDefault(c => c.Id == node.CustomerId);
                                                                                                if (customer == null) return string.Empty;
                                                                                                return customer.Name;
                                                                                             })                                                                                        
                        )
                {
                    // This query is deferred: Any and the Select below each enumerate
                    // Model.Folders, and ToList fixes the folder view models once they are stored.
                    IEnumerable<SC.Folder> existingFolders = Model.Folders.Where(folder => folder.OwnerNodeId == selectedNodeViewModel.Id);
                    if (existingFolders.Any())
                    {
                        var nodeViewModel = new NodeViewModel(selectedNodeViewModel);
                        try
                        {                            
                            nodeViewModel.DisplayName = GetNodeDisplayName(nodeViewModel);
                            nodeFolderMap.Add(nodeViewModel, existingFolders.Select(folder => new CloudFolderViewModel(folder)).ToList());                           
                        }
                        catch
                        {
                            nodeViewModel.Dispose();
                            throw;
                        }
                    }
                }             
            }

            // Preselects the first mapping after a load so that Edit is usable immediately.
            if (SelectedMapping == null && ShareFolders.Count > 0)
            {
                SelectedMapping = ShareFolders.First();
            }
            EvaluateContext();
        }

        /// <summary>
        /// The settings entry is added before the view model is built; on the third call, for
        /// example, the default folder name is formatted with counter 3. EvaluateContext runs only
        /// after the settings dialog opened inside AddNewMapping(fm) returns.
        /// </summary>
        void AddNewMapping()
        {
            newFolderCounter++;
            var fm = new SyncFolderMapping
            {
                Direction = SyncFolderDirection.Share,
                LocalPath = string.Empty,
                RemoteFolderName = string.Format(CultureInfo.CurrentCulture, Resources.FolderLabelNewFolder, newFolderCounter)
            };
            Model.NodeSettings.Sync.FolderMappings.Add(fm);

            AddNewMapping(fm);
            EvaluateContext();
        }

        /// <summary>
        /// The node view model carries only this node's Id, so GetNodeDisplayName gives it the
        /// current-node label. The folder is built with only a name, so its Id stays 0 and
        /// IsFolderCreated treats it as not yet created.
        /// </summary>
        void AddNewMapping(SyncFolderMapping fm)
        {
            isEdit = false;

            // Fills in the Node Selecct and the Cloud Folder Select
            var currentVelvarelNode = new SC.Node { Id = Model.NodeSettings.NodeId };
            var selectedNodeViewModel = new NodeViewModel(currentVelvarelNode);
            try
            {
                selectedNodeViewModel.DisplayName = GetNodeDisplayName(selectedNodeViewModel);

                var cloudFolder = new SC.Folder { Name = fm.RemoteFolderName };
                var selectedFolderViewModel = new CloudFolderViewModel(cloudFolder);
                try
                {
                    selectedFolderViewModel.PropertyChanged += CloudFolderMappingPropertyChanged;
                    var share = new ShareFolderMappingViewModel(fm, selectedNodeViewModel, selectedFolderViewModel, nodeFolderMap, Model.NodeSettings.NodeId);
                    try
                    {
                        // New mappings always start with the Share purpose, whatever the mapping's
                        // Direction later becomes.
                        share.Purpose = SyncPurpose.Share;
                        share.FileDialogService = FileDialogService;
                        share.RemoveCommand = new ViewModelCommand(executeParam => RemoveMapping(executeParam));
                        share.PropertyChanged += CloudFolderMappingPropertyChanged;
                        shareFolders.Add(share);
                    }
                    catch
                    {
                        share.Dispose();
                        throw;
                    }

                    // Opened after the mapping joins the collection; a cancel is then undone by
                    // RemoveMapping without confirmation.
                    ShowSettingsDialogForMapping(share);
                }
                catch
                {
                    selectedFolderViewModel.Dispose();
                    throw;
                }
            }
            catch
            {
                selectedNodeViewModel.Dispose();
                throw;
            }
        }

        private bool CanEditMapping()
        {
            return SelectedMapping != null;
        }

        void EditMapping()
        {
            isEdit = true;
            ShowSettingsDialogForMapping(SelectedMapping);
        }

        /// <summary>
        /// Does nothing when the mapping has no selected folder. Ownership is read before the
        /// mapping is removed, because it decides both the extra note in the confirmation and
        /// whether the cloud folder is marked for deletion afterwards.
        /// </summary>
        void RemoveMapping(object mappingToRemove, bool confirmRemoval = true)
        {
            var share = mappingToRemove as ShareFolderMappingViewModel;
            if (share.SelectedFolder != null)
            {
                bool isCloudFolderOwnedByThisNode = share.IsFolderOwnedByThisNode(false);

                bool canRemove = false;
                // Passing confirmRemoval false skips the dialog; this path is used when a new
                // mapping's settings dialog is cancelled.
                if (confirmRemoval)
                {
                    ConfirmationDialogService.Title = Resources.CloudFolderMappingRemovalTitle;
                    ConfirmationDialogService.Message = string.Format(CultureInfo.CurrentCulture, Resources.CloudFolderMappingRemovalMessage, share.SelectedFolder.Name);
                    ConfirmationDialogService.NoteOfImportance = isCloudFolderOwnedByThisNode ? Resources.CloudFolderMappingRemovalOwnedFolderNote : string.Empty;
                    canRemove = ConfirmationDialogService.ConfirmationDialog();
                }
                else
                {
                    canRemove = true;
                }

                if (canRemove)
                {
                    // Unsubscribing first stops a removed mapping from triggering further
                    // evaluations. Clearing the selection then disables the edit command.
                    share.PropertyChanged -= CloudFolderMappingPropertyChanged;
                    if (SelectedMapping == share)
                        SelectedMapping = null;

                    Model.NodeSettings.Sync.FolderMappings.RemoveAt(Model.NodeSettings.Sync.FolderMappings.IndexOf(share.SyncFolderMapping));
                    shareFolders.Remove(share);

                    // Only folders owned by this node are marked for deletion, by folder Id; for
                    // other nodes' folders only the local mapping is dropped.
                    if (isCloudFolderOwnedByThisNode)
                        Model.MarkCloudFolderForDeletion(share.SelectedFolder.Id);

                    EvaluateContext();
                }
            }
        }

        /// <summary>
        /// Does nothing when the mapping has no selected folder. The path is backed up before the
        /// dialog opens because a cancelled edit is undone by restoring it; if the backup is empty,
        /// nothing is restored. For example, "C:\Data" changed to "D:\X" and then cancelled becomes
        /// "C:\Data" again.
        /// </summary>
        private void ShowSettingsDialogForMapping(object mapping)
        {
            var share = mapping as ShareFolderMappingViewModel;
            if (share.SelectedFolder != null)
            {
                ShareFolderMappingSettingsDialogService.Title = Resources.ShareFolderMappingSettingsDialogTitle;
                ShareFolderMappingSettingsDialogService.ShareFolderMapping = share;

                string localPathBackup = string.Empty;
                if (!string.IsNullOrEmpty(ShareFolderMappingSettingsDialogService.ShareFolderMapping.Path))
                {
                    localPathBackup = ShareFolderMappingSettingsDialogService.ShareFolderMapping.Path;
                }
                bool result = ShareFolderMappingSettingsDialogService.ShowDialog();
                // A cancelled add removes the mapping only if it does not refer to an existing
                // cloud folder; otherwise the mapping stays in the list.
                if (!result && !isEdit) // User cancelled adding new mapping
                {
                    if (!share.IsExistingCloudFolder)
                        RemoveMapping(share, false);
                }
                else if (!result && !string.IsNullOrEmpty(localPathBackup)) // User cancelled on edit, so restore the local path
                {
                    ShareFolderMappingSettingsDialogService.ShareFolderMapping.Path = localPathBackup;
                }
            }
        }

        /// <summary>
        /// Handles events from both mapping and cloud folder view models. Only an IsSelected change
        /// to true moves the selection, while any change re-runs EvaluateContext.
        /// </summary>
        private void CloudFolderMappingPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
            {
                var mapping = sender as ShareFolderMappingViewModel;
                if (mapping.IsSelected)
                    SelectedMapping = mapping;
            }
            EvaluateContext();
        }

        /// <summary>
        /// Folders with the default Id of 0 are left out of the duplicate-Id check, so several new
        /// mappings can coexist before any of them is created.
        /// </summary>
        private bool IsFolderCreated(ShareFolderMappingViewModel cloudFolder)
        {
            return (cloudFolder.SelectedFolder != null) && cloudFolder.SelectedFolder.Id != 0;
        }

        /// <summary>
        /// This node gets the current-node label. Other nodes get their name combined with the
        /// customer name through the format resource, or keep their name unchanged when no customer
        /// matches. SingleOrDefault throws if two customers share an Id.
        /// </summary>
        private string GetNodeDisplayName(NodeViewModel nodeViewModel)
        {
            if (nodeViewModel.Id == Model.NodeSettings.NodeId)
                return Resources.NodeLabelCurrentNode;

            var customer = Model.Customers.Where(c => c.Id == nodeViewModel.CustomerId).SingleOrDefault();
            if (customer != null)
                return string.Format(CultureInfo.CurrentCulture, Resources.CustomerNodeFormat, customer.Name, nodeViewModel.DisplayName);

            return nodeViewModel.DisplayName;
        }
    }
}
