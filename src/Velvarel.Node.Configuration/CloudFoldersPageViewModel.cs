namespace Velvarel.Node.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Globalization;
    using System.Linq;
    using Velvarel.Control.Client;
    using Velvarel.Node.Application;

    /// <summary>
    /// Represents the backing class to control CloudFolder mappings.
    /// </summary>
    public class CloudFoldersPageViewModel : ConfigPageViewModel
    {
        /// <summary>
        /// Property name for IntendToShareFolders property.
        /// </summary>
        public const string IntendToShareFoldersPropertyName = "IntendToShareFolders";

        /// <summary>
        /// Property name for CloudFolders property.
        /// </summary>
        public const string CloudFoldersPropertyName = "CloudFolders";

        /// <summary>
        /// Property name for SelectedMapping property.
        /// </summary>
        public const string SelectedMappingPropertyName = "SelectedMapping";

        /// <summary>
        /// Property name for ShowLocalPathWarning property.
        /// </summary>
        public const string ShowLocalPathWarningPropertyName = "ShowLocalPathWarning";

        /// <summary>
        /// 2-way mapping from Cloud Folders to Nodes.
        /// </summary>
        private readonly Dictionary<NodeViewModel, IEnumerable<CloudFolderViewModel>> nodeFolderMap;

        /// <summary>
        /// Collection of CloudFolder view-model representative objects.
        /// </summary>
        private readonly NotifyChangesCollection<CloudFolderMappingViewModel> cloudFolders;

        /// <summary>
        /// Cached value for selected mapping.
        /// </summary>
        private CloudFolderMappingViewModel selectedMapping;

        /// <summary>
        /// Cached value for new folder counter.
        /// </summary>
        private int newFolderCounter;

        /// <summary>
        /// Cached value, set to true if editing mapping, used by add to decide if 
        /// adding should happen or if it was edit.
        /// </summary>
        private bool isEdit;

        /// <summary>
        /// Cached value for showing local path warning.
        /// </summary>
        private bool showLocalPathWarning;

        /// <summary>
        /// Initializes a new instance of the CloudFoldersPageViewModel class.
        /// </summary>
        /// <param name="model">Holds the representative machine configuration model.</param>
        /// <param name="settingsDialogService">Holds the dialog service instance.</param>
        /// <param name="dispatcher">Optionally, set the dispatcher instance, otherwise use default.</param>
        public CloudFoldersPageViewModel(IMachineConfigModel model, ICloudFolderMappingSettingsDialogService settingsDialogService, IDispatcherService dispatcher = null)
            : base(model)
        {
            DisplayName = Properties.Resources.CloudFoldersPageName;
            LocalPathWarningText = Properties.Resources.PathMappingInvalidText;
            IntroInfo = new InfoBubbleViewModel
            {
                InfoType = InfoBubbleViewModel.InfoBubbleType.Info,
                Message = Properties.Resources.CloudFoldersPageMoreInfo
            };

            DispatcherService = dispatcher;
            CloudFolderMappingSettingsDialogService = settingsDialogService;

            // Any change to the collection raises a CloudFolders property change, so bound views
            // refresh.
            cloudFolders = new NotifyChangesCollection<CloudFolderMappingViewModel>(() => OnPropertyChanged(CloudFoldersPropertyName));
            nodeFolderMap = new Dictionary<NodeViewModel, IEnumerable<CloudFolderViewModel>>();

            AddNewMappingCommand = new ViewModelCommand((object execute) => AddNewMapping());
            EditMappingCommand = new ViewModelCommand((object execute) => EditMapping(), (object canExecute) => CanEditMapping());
            // Evaluated at construction so Applicable and Valid hold values before the page is
            // first shown.
            EvaluateContext();
        }

        /// <summary>
        /// Gets the collection of CloudFolder view-model representative objects.
        /// </summary>
        public IList<CloudFolderMappingViewModel> CloudFolders
        {
            get
            {
                // A copy is returned so callers cannot change the internal collection, and their
                // enumeration is not disturbed when it changes.
                return new List<CloudFolderMappingViewModel>(cloudFolders);
            }
        }

        /// <summary>
        /// Gets or sets the file dialog service instance.
        /// </summary>
        public IFileDialogService FileDialogService { get; set; }

        /// <summary>
        /// Gets or sets the confirmation dialog service instance.
        /// </summary>
        public IConfirmationDialogService ConfirmationDialogService { get; set; }

        /// <summary>
        /// Gets the settings dialog service instance.
        /// </summary>
        public ICloudFolderMappingSettingsDialogService CloudFolderMappingSettingsDialogService { get; private set; }

        /// <summary>
        /// Gets the command that triggers the adding of a new mapping.
        /// </summary>
        public IViewModelCommand AddNewMappingCommand { get; private set; }

        /// <summary>
        /// Gets the command that triggers the editing of an existing mapping.
        /// </summary>
        public IViewModelCommand EditMappingCommand { get; private set; }

        /// <summary>
        /// Gets the page intro informational tooltip.
        /// </summary>
        public InfoBubbleViewModel IntroInfo { get; private set; }

        /// <summary>
        /// Gets the view model for the currently selected CloudFolder mapping.
        /// </summary>
        public CloudFolderMappingViewModel SelectedMapping 
        {
            get
            {
                return selectedMapping;
            }

            private set
            {
                if (value != selectedMapping)
                {
                    selectedMapping = value;
                    OnPropertyChanged(SelectedMappingPropertyName);
                    // The edit command's availability depends on the selection, so it is
                    // re-queried on every change.
                    EditMappingCommand.OnCanExecuteChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gets or sets the local path warning text.
        /// </summary>
        public string LocalPathWarningText { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to show the local path warning (when path is not valid).
        /// </summary>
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
        /// Triggered when page should become active.
        /// </summary>
        public override void OnActivated()
        {
            // The default mapping is added only when nothing is configured, so reactivating the
            // page does not add it again.
            if (Model.NodeSettings.Sync.FolderMappings == null || Model.NodeSettings.Sync.FolderMappings.Count == 0)
            {
                AddDefaultMapping();
            }

            EvaluateContext();
        }

        /// <summary>
        /// Determines from the properties representative in this view model, 
        /// and that of the underlying model representative, the valid and applicable state.
        /// </summary>
        protected override void EvaluateContext()
        {
            bool otherNodeExists = false, allFoldersOwnedByThisNodeAreCreated = true, cloudFolderPathsAreValid = false;

            if (Model.ExistingNodes != null && Model.ExistingNodes.Any())
            {
                foreach (Control.Client.Model.Node node in Model.ExistingNodes)
                {
                    if (Model.NodeSettings.NodeId != node.Id)
                    {
                        otherNodeExists = true;
                        break;
                    }
                }
            }

            if (cloudFolders.Count > 0)
            {
                foreach (CloudFolderMappingViewModel cloudFolder in cloudFolders)
                {
                    // The flag is set when a path fails IsPathValid, despite its name. It drives
                    // the warning and blocks Valid.
                    if (!ViewModelUtils.IsPathValid(cloudFolder.Path))
                    {
                        cloudFolderPathsAreValid = true;
                        break;
                    }
                }
            }

            ShowLocalPathWarning = cloudFolderPathsAreValid;

            // * We do not want to have mappings that are new to the cloud (they dont exist in cloud), that are 
            //   mapped to a local path, that have the same remote folder name and are new to the cloud, and 
            //   that are owned by this node.
            // * We also wont allow a remote folder id to be mapped more than once...
            if (cloudFolders.Count > 0)
            {
                // Valid only when every mapping is mapped in the cloud, at least one is mapped
                // locally, no two folders owned by this node share a name (case-insensitive, so
                // "Docs" and "docs" clash), and no two created folders share an Id.
                allFoldersOwnedByThisNodeAreCreated = !cloudFolders.Any(cloudFolder => !cloudFolder.IsMappedInCloud) &&
                                                      (cloudFolders.Any(cloudFolder => cloudFolder.IsMappedLocally) &&
                                                      !cloudFolders.Where(cloudFolder => cloudFolder.IsFolderOwnedByThisNode(true))
                                                      .GroupBy(cloudFolder => cloudFolder.SelectedFolder.Name, StringComparer.InvariantCultureIgnoreCase)
                                                      .Any(group => group.Count() > 1)) &&
                                                      !cloudFolders.Where(IsFolderCreated)
                                                      .GroupBy(cloudFolder => cloudFolder.SelectedFolder.Id)
                                                      .Any(group => group.Count() > 1);
            }

            // Both flag tests must hold. With InvisiblePowerSeeder and CloudMigration both set,
            // the page is not applicable.
            Applicable = (Model.NodeTypes & NodeTypes.InvisiblePowerSeeder) == NodeTypes.InvisiblePowerSeeder &&
                         (Model.NodeTypes & NodeTypes.CloudMigration) == 0;

            // Besides the checks above, the page needs another node on the network or at least one
            // configured mapping.
            Valid = !cloudFolderPathsAreValid && allFoldersOwnedByThisNodeAreCreated && (otherNodeExists || Model.NodeSettings.Sync.FolderMappings.Count > 0);

            // Clean up any remnant mappings that the user does not indend to share in the event they toggled
            // their response...
            if (!Applicable && Model.NodeSettings.Sync.FolderMappings.Count > 0)
            {
                var foldersToRemove = new List<SyncFolderMapping>();
                foreach (SyncFolderMapping folderMapping in Model.NodeSettings.Sync.FolderMappings)
                {
                    // A RemoteFolderId of 0 marks a mapping not yet created in the cloud. Only
                    // those are dropped; mappings to existing cloud folders stay.
                    if (folderMapping.RemoteFolderId == 0)
                    {
                        foldersToRemove.Add(folderMapping);
                    }
                }

                if (foldersToRemove.Count > 0)
                {
                    RemoveFolderMappings(foldersToRemove);
                }
            }
        }

        /// <summary>
        /// Handles the discovery completion event from the underlying machine configuration model.
        /// </summary>
        /// <param name="sender">Sending object.</param>
        /// <param name="e">Event info.</param>
        protected override void ModelDiscoveryCompletedHandler(object sender, EventArgs e)
        {
            // The selection is cleared before rebuilding, so it never points at a disposed or
            // stale mapping. The first mapping is reselected below.
            SelectedMapping = null;

            if (!Model.IsError)
            {
                // Clear our collections.
                cloudFolders.Clear();
                nodeFolderMap.Clear();

                // We need to collect the folders owned by other nodes within the network in preparation of the
                // user determining what folder on a customer node to sync to.
                if (Model.NodeSettings.Sync.FolderMappings.Count > 0)
                {
                    List<SyncFolderMapping> foldersToRemove = new List<SyncFolderMapping>();
                    foreach (SyncFolderMapping folderMapping in Model.NodeSettings.Sync.FolderMappings)
                    {
                        Control.Client.Model.Folder cloudFolder = Model.GetCloudFolder(folderMapping);
                        NodeViewModel nodeViewModel = null;

                        if (cloudFolder != null)
                        {
                            // SingleOrDefault throws if two existing nodes share the owner id. A
                            // folder whose owner is not among the existing nodes loses its
                            // mapping.
                            nodeViewModel = Model.ExistingNodes.Where(node => node.Id == cloudFolder.OwnerNodeId).Select(node => new NodeViewModel(node)).SingleOrDefault();
                            if (nodeViewModel == null)
                            {
                                foldersToRemove.Add(folderMapping);
                                // Removal is deferred until after the loop, because removing from
                                // FolderMappings while enumerating it would break the foreach.
                                continue;
                            }

                            nodeViewModel.DisplayName = GetNodeDisplayName(nodeViewModel);
                            CloudFolderViewModel cloudFolderViewModel = new CloudFolderViewModel(cloudFolder);
                            try
                            {
                                // Changes on the folder view model also re-evaluate the page.
                                cloudFolderViewModel.PropertyChanged += CloudFolderMappingPropertyChanged;

                                CloudFolderMappingViewModel cloudFolderMappingViewModel = new CloudFolderMappingViewModel(folderMapping, nodeViewModel, cloudFolderViewModel, null, Model.NodeSettings.NodeId);
                                try
                                {
                                    // With no local path, placeholder text is shown in place of an
                                    // empty path.
                                    cloudFolderMappingViewModel.Path = string.IsNullOrEmpty(folderMapping.LocalPath) ? Properties.Resources.CloudFolderNoLocalMapping : folderMapping.LocalPath;
                                    cloudFolderMappingViewModel.FileDialogService = FileDialogService;
                                    cloudFolderMappingViewModel.RemoveCommand = new ViewModelCommand(executeParam => RemoveMapping(executeParam));
                                    // Only Sync-purpose mappings are shown. Others are disposed
                                    // here but stay in the settings.
                                    if (cloudFolderMappingViewModel.Purpose.Equals(SyncPurpose.Sync))
                                    {
                                        cloudFolderMappingViewModel.PropertyChanged += CloudFolderMappingPropertyChanged;
                                        cloudFolders.Add(cloudFolderMappingViewModel);
                                    }
                                    else
                                    {
                                        cloudFolderMappingViewModel.Dispose();
                                    }
                                }
                                catch
                                {
                                    // Until the view model is added to cloudFolders this method
                                    // owns it, so a failure disposes it before rethrowing.
                                    cloudFolderMappingViewModel.Dispose();
                                    throw;
                                }
                            }
                            catch
                            {
                                // The folder view model is handed over only through the mapping.
                                // On failure it is disposed here as well.
                                cloudFolderViewModel.Dispose();
                                throw;
                            }
                        }
                        else
                        { 
                            // The mapped cloud folder no longer resolves, so the mapping is reset
                            // to uncreated (Id 0) and shown as new without a dialog. It is not
                            // added to FolderMappings again, because it is already there.
                            folderMapping.RemoteFolderId = 0;
                            AddNewMapping(folderMapping, false);
                        }
                    }

                    RemoveFolderMappings(foldersToRemove);
                }

                // Build the node/folder map as an intermediate output, we expect 1 customer node and 1 cloud manager at a time.
                foreach (var node in Model.ExistingNodes.Where(node => node.Id != Model.NodeSettings.NodeId && node.SyncNode != null).OrderBy(node =>
                {
                    // SingleOrDefault throws if two customers share an Id.
                    var nodesCustomer = Model.Customers.SingleOrDefault(c => c.Id == node.CustomerId);
                    return nodesCustomer == null ?
                        string.Empty :
                        nodesCustomer.Name;
                }))
                {
                    // This query is deferred. Any() runs it once, and ToList below builds the
                    // folder view models a single time so the map holds fixed instances.
                    var nodeFolders = Model.Folders.Where(folder => folder.OwnerNodeId == node.Id);
                    if (nodeFolders.Any())
                    {
                        NodeViewModel nodeViewModel = new NodeViewModel(node);
                        try
                        {
                            nodeViewModel.DisplayName = GetNodeDisplayName(nodeViewModel);
                            // Add throws on a key already present. Each pass creates a new
                            // NodeViewModel, so a key repeats only if NodeViewModel defines
                            // equality by node.
                            nodeFolderMap.Add(nodeViewModel, nodeFolders.Select(folder => new CloudFolderViewModel(folder)).ToList());
                        }
                        catch
                        {
                            nodeViewModel.Dispose();
                            throw;
                        }
                    }
                }
            }

            // CloudFolders returns a copy, so indexing it here reads a snapshot of the rebuilt
            // collection.
            if (SelectedMapping == null && CloudFolders.Count > 0)
            {
                SelectedMapping = CloudFolders[0];
            }

            EvaluateContext();
        }

        /// <summary>
        /// Removes any mappings deemed obsolete (as the machines cloud folder structure has changed outside of this product) from the local machine configuration model instance.
        /// </summary>
        /// <param name="foldersToRemove">Holds the collection of sync folder mappings to remove.</param>
        private void RemoveFolderMappings(List<SyncFolderMapping> foldersToRemove)
        {
            foreach (SyncFolderMapping folderMapping in foldersToRemove)
            {
                SyncFolderMappingCollection folderMappings = Model.NodeSettings.Sync.FolderMappings;
                if (folderMappings.IndexOf(folderMapping) > -1)
                {
                    // Mappings no longer in the collection are skipped. IndexOf returns -1 for
                    // them.
                    folderMappings.RemoveAt(folderMappings.IndexOf(folderMapping));
                }
            }
        }

        /// <summary>
        /// If no mappings are configured as of yet, each new machine have by default a folder mapping between the users "Documents" folder and a special cloud folder named in accordance with the users locale and current name of directory.
        /// </summary>
        private void AddDefaultMapping()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // LastIndexOf returns -1 when there is no separator. Adding 1 then gives 0, and the
            // whole path becomes the name. A path ending in \Documents gives "Documents"; a
            // trailing separator gives an empty name.
            int slashIdx = path.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1;
            string folderName = path.Substring(slashIdx, path.Length - slashIdx);

            SyncFolderMapping folderMapping = new SyncFolderMapping
            {
                Direction = SyncFolderDirection.InOut,
                LocalPath = path,
                RemoteFolderName = folderName
            };

            // The mapping goes into the settings first, then gets a view model without a dialog.
            Model.NodeSettings.Sync.FolderMappings.Add(folderMapping);
            AddNewMapping(folderMapping, false);
            EvaluateContext();
        }

        /// <summary>
        /// Adds new mapping using new SyncFolderMapping instance.
        /// </summary>
        private void AddNewMapping()
        {
            // The "{0}" placeholder is stripped to get the label stem. The counter is 1 plus the
            // number of existing names containing that stem, so two "New Folder n" mappings lead
            // to 3.
            string folderLabelHint = Properties.Resources.FolderLabelNewFolder.Replace("{0}", string.Empty).Trim();
            newFolderCounter = 1;
            foreach (CloudFolderMappingViewModel cloudFolderMapping in CloudFolders)
            {
                if (!string.IsNullOrEmpty(cloudFolderMapping.CloudFolderName) && cloudFolderMapping.CloudFolderName.Contains(folderLabelHint))
                {
                    newFolderCounter++;
                }
            }

            SyncFolderMapping folderMapping = new SyncFolderMapping
            {
                Direction = SyncFolderDirection.InOut,
                LocalPath = string.Empty,
                RemoteFolderName = string.Format(CultureInfo.CurrentCulture, Properties.Resources.FolderLabelNewFolder, newFolderCounter)
            };

            // The settings entry is added before the view model. If the dialog is cancelled,
            // RemoveMapping takes it out again.
            Model.NodeSettings.Sync.FolderMappings.Add(folderMapping);
            AddNewMapping(folderMapping);
            EvaluateContext();
        }

        /// <summary>
        /// Adds a new CloudFolderMappingViewModel instance, and optionally opens the mapping settings dialog.
        /// </summary>
        /// <param name="folderMapping">Holds the associated SyncFolderMapping instance.</param>
        /// <param name="showDialog">Indicates if the settings dialog should be shown or not.</param>
        private void AddNewMapping(SyncFolderMapping folderMapping, bool showDialog = true)
        {
            // Cleared so that cancelling the dialog for a new mapping removes it, while cancelling
            // an edit keeps it.
            isEdit = false;
            Velvarel.Control.Client.Model.Node localNode = new Velvarel.Control.Client.Model.Node { Id = Model.NodeSettings.NodeId };
            NodeViewModel nodeViewModel = new NodeViewModel(localNode);
            try
            {
                nodeViewModel.DisplayName = GetNodeDisplayName(nodeViewModel);
                Velvarel.Control.Client.Model.Folder folder = new Velvarel.Control.Client.Model.Folder
                {
                    Name = folderMapping.RemoteFolderName,
                };

                CloudFolderViewModel cloudFolderViewModel = new CloudFolderViewModel(folder);
                try
                {
                    cloudFolderViewModel.PropertyChanged += CloudFolderMappingPropertyChanged;

                    bool foundFolderMapping = false;
                    // New mappings get the node/folder map so another node's folder can be chosen.
                    // Mappings loaded from settings get null.
                    CloudFolderMappingViewModel cloudFolderMappingViewModel = new CloudFolderMappingViewModel(folderMapping, nodeViewModel, cloudFolderViewModel, nodeFolderMap, Model.NodeSettings.NodeId);
                    try
                    {
                        cloudFolderMappingViewModel.FileDialogService = FileDialogService;
                        cloudFolderMappingViewModel.RemoveCommand = new ViewModelCommand(executeParam => RemoveMapping(executeParam));
                        cloudFolderMappingViewModel.PropertyChanged += CloudFolderMappingPropertyChanged;
                        // True when no listed mapping has the same Path. Only then is the view
                        // model added.
                        foundFolderMapping = !CloudFolderContainsFolderMapping(cloudFolderMappingViewModel);
                        if (foundFolderMapping)
                        {
                            cloudFolders.Add(cloudFolderMappingViewModel);
                        }
                        else if (!showDialog)
                        {
                            // A duplicate with no dialog is discarded. With a dialog, the unlisted
                            // instance is still shown to the user.
                            cloudFolderMappingViewModel.Dispose();
                        }
                    }
                    catch
                    {
                        cloudFolderMappingViewModel.Dispose();
                        throw;
                    }

                    try
                    {
                        if (showDialog)
                        {
                            ShowSettingsDialogForMapping(cloudFolderMappingViewModel);
                        }
                    }
                    catch
                    {
                        // Dispose only an instance that was never added. Added ones belong to
                        // cloudFolders.
                        if (!foundFolderMapping)
                        {
                            cloudFolderMappingViewModel.Dispose();
                        }

                        throw;
                    }
                }
                catch
                {
                    cloudFolderViewModel.Dispose();
                    throw;
                }
            }
            catch
            {
                nodeViewModel.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Determines in cloudFolders exists a duplicate folderMappingViewModel that has the same path.
        /// </summary>
        /// <param name="folderMappingViewModel">Holds the instance to match on.</param>
        /// <returns>True if a folder mapping with the path was found, otherwise false.</returns>
        private bool CloudFolderContainsFolderMapping(CloudFolderMappingViewModel folderMappingViewModel)
        {
            foreach (CloudFolderMappingViewModel cloudFolder in cloudFolders)
            {
                if (cloudFolder.Path == folderMappingViewModel.Path)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Indicates if edit mapping command is valid (ie is there a selection to edit).
        /// </summary>
        /// <returns>True if command can be executed, otherwise false.</returns>
        private bool CanEditMapping()
        {
            return SelectedMapping != null;
        }

        /// <summary>
        /// Opens up the edit mapping settings dialog.
        /// </summary>
        private void EditMapping()
        {
            isEdit = true;
            ShowSettingsDialogForMapping(SelectedMapping);
        }

        /// <summary>
        /// Removes mapping from the collection (plus view), and also from the underlying machine configuration model's SyncFolderMappingCollection.
        /// </summary>
        /// <param name="mappingToRemove">Holds the instance of the mapping to remove.</param>
        /// <param name="confirmRemoval">Indicates if removal attempt should be confirmed by the user.</param>
        private void RemoveMapping(object mappingToRemove, bool confirmRemoval = true)
        {
            CloudFolderMappingViewModel cloudFolderMapping = mappingToRemove as CloudFolderMappingViewModel;
            // A mapping with no selected folder is ignored and nothing is removed.
            if (cloudFolderMapping.SelectedFolder != null)
            {
                // Ownership is read once, before removal, so the dialog note and the cloud
                // deletion agree.
                bool ownerIsActing = cloudFolderMapping.IsFolderOwnedByThisNode(false);
                bool proceed;
                if (confirmRemoval)
                {
                    ConfirmationDialogService.Title = Properties.Resources.CloudFolderMappingRemovalTitle;
                    ConfirmationDialogService.Message = string.Format(CultureInfo.CurrentCulture, Properties.Resources.CloudFolderMappingRemovalMessage, cloudFolderMapping.SelectedFolder.Name);
                    ConfirmationDialogService.NoteOfImportance = ownerIsActing ? Properties.Resources.CloudFolderMappingRemovalOwnedFolderNote : string.Empty;
                    proceed = ConfirmationDialogService.ConfirmationDialog();
                }
                else
                {
                    proceed = true;
                }

                if (proceed)
                {
                    // Unsubscribed first so the removal does not trigger this view model's handler
                    // and re-evaluate mid-removal.
                    cloudFolderMapping.PropertyChanged -= CloudFolderMappingPropertyChanged;

                    // The selection is cleared before removal so the edit command disables and no
                    // removed mapping stays selected.
                    if (SelectedMapping == cloudFolderMapping)
                    {
                        SelectedMapping = null;
                    }

                    SyncFolderMappingCollection folderMappings = Model.NodeSettings.Sync.FolderMappings;
                    if (folderMappings.IndexOf(cloudFolderMapping.SyncFolderMapping) > -1)
                    {
                        folderMappings.RemoveAt(folderMappings.IndexOf(cloudFolderMapping.SyncFolderMapping));
                    }

                    cloudFolders.Remove(cloudFolderMapping);
                    if (ownerIsActing)
                    {
                        // The cloud folder is queued for deletion only when this node owns it.
                        // Removing a mapping to another node's folder leaves the folder alone.
                        Model.MarkCloudFolderForDeletion(cloudFolderMapping.SelectedFolder.Id);
                    }

                    // The collection and settings changed, so validity is recomputed.
                    EvaluateContext();
                }
            }
        }

        /// <summary>
        /// Opens up the CloudFolderMapping settings dialog.
        /// </summary>
        /// <param name="mapping">Holds the CloudFolderMapping instance to initialize the dialog with.</param>
        private void ShowSettingsDialogForMapping(object mapping)
        {
            CloudFolderMappingViewModel cloudFolderMapping = mapping as CloudFolderMappingViewModel;
            if (cloudFolderMapping.SelectedFolder != null)
            {
                CloudFolderMappingSettingsDialogService.Title = Properties.Resources.CloudFolderMappingSettingsDialogTitle;
                CloudFolderMappingSettingsDialogService.CloudFolderMapping = cloudFolderMapping;
                var proceed = CloudFolderMappingSettingsDialogService.ShowDialog();
                // A cancelled dialog removes the mapping only if it was being added and its folder
                // does not already exist in the cloud. Removal skips confirmation.
                if (!proceed && !isEdit && !cloudFolderMapping.IsExistingCloudFolder)
                {
                    RemoveMapping(cloudFolderMapping, false);
                }
            }
        }

        /// <summary>
        /// Listens for property changes in CloudFolderMappingViewModel, monitoring selection change, and evaluating context.
        /// </summary>
        /// <param name="sender">Sending object.</param>
        /// <param name="e">Event data.</param>
        private void CloudFolderMappingPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a mapping becoming selected moves the selection. Deselecting does not clear it.
            if (e.PropertyName == "IsSelected")
            {
                CloudFolderMappingViewModel cloudFolderMapping = sender as CloudFolderMappingViewModel;
                if (cloudFolderMapping.IsSelected)
                {
                    SelectedMapping = cloudFolderMapping;
                }
            }

            // Every property change of a mapping or folder re-evaluates validity.
            EvaluateContext();
        }

        /// <summary>
        /// Indicates if cloud folder selected from a mapping exists and has been created.
        /// </summary>
        /// <param name="cloudFolder">Holds represenstative instance hold folder instance.</param>
        /// <returns>True if created, otherwise false.</returns>
        private bool IsFolderCreated(CloudFolderMappingViewModel cloudFolder)
        {
            // An Id of 0 means the folder exists only locally and has not been created in the
            // cloud.
            return cloudFolder.SelectedFolder != null && cloudFolder.SelectedFolder.Id != 0;
        }

        /// <summary>
        /// Gets a hyphenated name with the customer followed by the node's name.
        /// </summary>
        /// <param name="nodeViewModel">Holds the node view model instance to extract from.</param>
        /// <returns>Friendly hyphenated name.</returns>
        private string GetNodeDisplayName(NodeViewModel nodeViewModel)
        {
            // The current node always gets a fixed label, whatever its name.
            if (nodeViewModel.Id == Model.NodeSettings.NodeId)
            {
                return Properties.Resources.NodeLabelCurrentNode;
            }

            // SingleOrDefault throws on duplicate customer ids. With no matching customer, the
            // node's own display name is returned unchanged.
            Velvarel.Control.Client.Model.Customer customer = Model.Customers.Where(c => c.Id == nodeViewModel.CustomerId).SingleOrDefault();
            if (customer != null)
            {
                return string.Format(CultureInfo.CurrentCulture, Properties.Resources.CustomerNodeFormat, customer.Name, nodeViewModel.DisplayName);
            }

            return nodeViewModel.DisplayName;
        }
    }
}
