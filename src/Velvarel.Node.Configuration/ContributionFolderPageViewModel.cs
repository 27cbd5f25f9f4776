namespace Velvarel.Node.Configuration
{
    using System;
    using System.IO;
    using System.Threading;

    using log4net;

    using Velvarel.Core;
    using Velvarel.Core.Configuration;
    using Velvarel.Core.Http;
    using Velvarel.Core.Rest;
    using Velvarel.Node.Application;
    using Velvarel.Node.Configuration.Properties;
    using Velvarel.Storage.Node.Contribution;

    /// <summary>
    /// Represents a window for granting Velvarel access to the CSP file storage.
    /// </summary>
    public class ContributionFolderPageViewModel : ConfigPageViewModel {
        /// <summary>
        /// The path property name.
        /// </summary>
        public const string PathPropertyName = "Path";

        /// <summary>
        /// The show test port forwarding message property name.
        /// </summary>
        public const string ShowTestPortForwardingMessagePropertyName = "ShowTestPortForwardingMessage";

        /// <summary>
        /// The show port forwarding option property name.
        /// </summary>
        public const string ShowPortForwardingOptionPropertyName = "ShowPortForwardingOption";

        /// <summary>
        /// The connection success property name.
        /// </summary>
        public const string ConnectionSuccessPropertyName = "ConnectionSuccess";

        /// <summary>
        /// The is valid property name.
        /// </summary>
        public const string IsValidPropertyName = "IsValid";

        /// <summary>
        /// The is test in progress property name.
        /// </summary>
        public const string IsTestInProgressPropertyName = "IsTestInProgress";

        /// <summary>
        /// The is port forward help visible property name.
        /// </summary>
        public const string IsPortForwardHelpVisiblePropertyName = "IsPortForwardHelpVisible";

        /// <summary>
        /// The port number property name.
        /// </summary>
        public const string PortNumberPropertyName = "PortNumber";

        /// <summary>
        /// The test port forwarding message property name.
        /// </summary>
        public const string TestPortForwardingMessagePropertyName = "TestPortForwardingMessage";

        /// <summary>
        /// The test port forwarding message color property name.
        /// </summary>
        public const string TestPortForwardingMessageColorPropertyName = "TestPortForwardingMessageColor";

        /// <summary>
        /// The auto port forwarding message property name.
        /// </summary>
        public const string AutoPortForwardingMessagePropertyName = "AutoPortForwardingMessage";

        /// <summary>
        /// The green color.
        /// </summary>
        private const string GreenColor = "Green";

        /// <summary>
        /// The red color.
        /// </summary>
        private const string RedColor = "Red";

        /// <summary>
        /// The black color.
        /// </summary>
        private const string BlackColor = "Black";

        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(ContributionFolderPageViewModel));

        /// <summary>
        /// Whether or not the test for connectivity succeeded.
        /// </summary>
        private bool connectionSuccess;

        /// <summary>
        /// Field backing IsPortForwardHelpVisible.
        /// </summary>
        private bool isPortForwardHelpVisible;

        /// <summary>
        /// Boolean indicating if the port test is in progress.
        /// </summary>
        private bool isTestInProgress;

        /// <summary>
        /// The message that is returned after running the test for port forwarding.
        /// </summary>
        private string testPortForwardingMessage;

        /// <summary>
        /// The color of the message that is displayed after running the test for port forwarding.
        /// </summary>
        private string testPortForwardingMessageColor;

        /// <summary>
        /// The message that is displayed after automatic port forwarding.
        /// </summary>
        private string autoPortForwardingMessage;

        /// <summary>
        /// The service host.
        /// </summary>
        private RestfulServiceHost serviceHost;

        /// <summary>
        /// The result of the node connectivity to the Velvarel service.
        /// </summary>
        private Velvarel.Control.Client.Model.NodeConnectivityTestResult nodeTestResult;

        /// <summary>
        /// Manager port forwarding.
        /// </summary>
        private IPortMapper portMapper;

        /// <summary>
        /// Backing field of Show Port Forwarding Option.
        /// </summary>
        private bool showPortForwardingOption;

        /// <summary>
        /// Indicates if the configuration tool should set the control to use the default folder.
        /// </summary>
        private bool setDefaultFolder;

        /// <summary>
        /// Initializes a new instance of the <see cref="ContributionFolderPageViewModel"/> class.
        /// </summary>
        /// <param name="model">This class's Model.</param>
        /// <param name="portMapper">The port forwarding manager.</param>
        /// <param name="setDefaultFolder">If the configuration tool should set the control to use the default folder.</param>
        public ContributionFolderPageViewModel(IMachineConfigModel model, IPortMapper portMapper = null, bool setDefaultFolder = false)
            : base(model)
        {
            this.DisplayName = Configuration.Properties.Resources.ContributionFolderPageName;
            this.portMapper = portMapper;
            this.setDefaultFolder = setDefaultFolder;

            this.PortForwardUrl = Configuration.Properties.Resources.PortForwardUrl;
            this.BrowseCommand = new ViewModelCommand((execute) => this.Browse());
            this.TestPortForwardingCommand = new ViewModelCommand((execute) => this.TestPortForwardingAsync());
            this.testPortForwardingMessage = string.Empty;

            // Configure the 'more info' icon on this page
            this.CredentialsMoreInfo = new InfoBubbleViewModel();
            this.CredentialsMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.Help;
            this.CredentialsMoreInfo.Message = Configuration.Properties.Resources.AlternateCredentialsMoreInfo;

            this.ContributionFolderMoreInfo = new InfoBubbleViewModel();
            this.ContributionFolderMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.Help;
            this.ContributionFolderMoreInfo.Message = Configuration.Properties.Resources.ContributionFolderMoreInfo;

            this.PortNumberMoreInfo = new InfoBubbleViewModel();
            this.PortNumberMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.Warning;
            this.PortNumberMoreInfo.Message = Configuration.Properties.Resources.ConnectivityPagePortNumberMoreInfo;
            this.PortNumberMoreInfo.LinkUri = Configuration.Properties.Resources.PortForwardUrl;
            this.PortNumberMoreInfo.LinkMessage = Configuration.Properties.Resources.PortForwardUrl;

            this.CredentialsCollector = new CredentialsCollectionViewModel();
            this.CredentialsCollector.ShowPassword = true;
            // Zero allows an empty password, so a user name without a password is caught by
            // EvaluateContext instead.
            this.CredentialsCollector.MinimumPasswordLength = 0;

            // Handlers are attached before the stored values are copied in, so those assignments
            // go through the same model sync path.
            this.CredentialsCollector.UserNameChanged += this.UserNameChanged;
            this.CredentialsCollector.PasswordChanged += this.PasswordChanged;

            // Stored credentials that fail validation are dropped, leaving the collector empty.
            var settings = this.Model.NodeSettings.Contribution.Credentials;
            if (settings != null && settings.IsValid)
            {
                this.CredentialsCollector.UserName = settings.UserName;
                this.CredentialsCollector.Password = settings.Password;
            }
            else
            {
                this.Model.NodeSettings.Contribution.Credentials = null;
            }

            // Check to see if we have a valid configuration already saved, updating ViewModel properties based on it. Otherwise set
            // the appropriate ViewModel properties to be used when this page is presented
            if (!this.Model.IsExistingConfig)
            {
                // A new configuration starts with no folder and a random port. An existing one
                // keeps its saved values.
                this.Path = string.Empty;
                this.PortNumber = PortMapper.GetRandomPort();
            }

            this.Model.SelectedStorageQuotaChanged += this.ContributionPledgeChanged;

            // An existing saved path that is a mapped drive is converted to UNC here.
            this.CheckPathForLocalOrRemote();

            this.EvaluateContext();

            // Device discovery and the default folder are handled off the constructing thread.
            ThreadPool.QueueUserWorkItem(this.InitializeSettings);
        }

        /// <summary>
        /// Gets InfoBubbleModel used to bind to the 2nd InfoBubbleView control on this page (Contribution folder portion)
        /// </summary>
        public InfoBubbleViewModel ContributionFolderMoreInfo { get; private set; }

        /// <summary>
        /// Gets InfoBubbleModel used to bind to the 1st InfoBubbleView control on this page (Credentials portion)
        /// </summary>
        public InfoBubbleViewModel CredentialsMoreInfo { get; private set; }

        /// <summary>
        /// Gets the Credentials Collector viewmodel
        /// </summary>
        public CredentialsCollectionViewModel CredentialsCollector { get; private set; }

        /// <summary>
        /// Gets or sets Path referencing the CSP contribution store location.
        /// </summary>
        public string Path
        {
            get
            {
                return this.Model.NodeSettings.Contribution.FragmentStorePath;
            }

            set
            {
                // Trim strips invalid path characters only at the ends, so invalid characters
                // inside the path remain. A null value throws here.
                this.Model.NodeSettings.Contribution.FragmentStorePath = value.Trim(System.IO.Path.GetInvalidPathChars());
                // Clearing this flag forces CanProceed to recheck free space. It also makes
                // EvaluateContext reject the page off-page until that check has run.
                this.Model.IsContributionFreeSpaceChecked = false;
                this.OnPropertyChanged(PathPropertyName);
                // This can assign Path again with a UNC form, which re-enters this setter. The
                // recursion ends only because the converted path no longer counts as a local
                // mapped drive.
                this.CheckPathForLocalOrRemote();
                this.EvaluateContext();
            }
        }

        /// <summary>
        /// Gets or sets FileDialogService used to display the UI for choosing a folder interactively.
        /// </summary>
        public IFileDialogService FileDialogService { get; set; }

        /// <summary>
        /// Gets the command arguments used to browse for a new folder.
        /// </summary>
        public IViewModelCommand BrowseCommand { get; private set; }

        /// <summary>
        /// Gets the command for testing the port forwarded configuration.
        /// </summary>
        public IViewModelCommand TestPortForwardingCommand { get; private set; }

        /// <summary>
        /// Gets a value indicating whether or not we block down the chain of activation.
        /// </summary>
        public override bool BlockingOnActivated
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether or not we block down the chain of CanProceed.
        /// </summary>
        public override bool BlockingOnCanProceed
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether or not to show the test port forwarding message.
        /// </summary>
        public bool ShowTestPortForwardingMessage
        {
            // The result message is hidden for as long as a test is running.
            get { return !this.IsTestInProgress; }
        }

        /// <summary>
        /// Gets a value indicating whether the port forwarding option should be shown to the user.
        /// Initialized to false since we want to show the port forwarding button only if the node could not be configured.
        /// Node might be configured as a private node or might not have a router or might have failed at mapping ports.
        /// </summary>
        public bool ShowPortForwardingOption
        {
            get
            {
                return this.showPortForwardingOption;
            }

            set
            {
                // Notifies only on an actual change.
                if (this.showPortForwardingOption != value)
                {
                    this.showPortForwardingOption = value;
                    this.OnPropertyChanged(ShowPortForwardingOptionPropertyName);
                }
            }
        }

        /// <summary>
        /// Gets InfoBubbleModel used to bind to the 3rd InfoBubbleView control on this page (ListenPortNumberMoreInfo)
        /// </summary>
        public InfoBubbleViewModel PortNumberMoreInfo { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the connection was a success or not.
        /// </summary>
        public bool ConnectionSuccess
        {
            get
            {
                return this.connectionSuccess;
            }

            set
            {
                // A change re-validates the page.
                if (value != this.connectionSuccess)
                {
                    this.connectionSuccess = value;
                    this.OnPropertyChanged(ConnectionSuccessPropertyName);
                    this.EvaluateContext();
                }
            }
        }

        /// <summary>
        /// Gets or sets the Port property.
        /// </summary>
        public int PortNumber
        {
            get
            {
                return this.Model.NodeSettings.Contribution.Port;
            }

            set
            {
                // If port is automatically forwarded, we save it into settings once we get the valid port number.
                this.Model.NodeSettings.Contribution.Port = value;

                // If this is configured as a private node, the port is not expected to be in a valid range.
                // Never update the endpoint port in that case or the node host will become invalid.
                if (this.Model.CurrentIPEndPoint != null && PortMapper.IsValidPort(this.PortNumber))
                {
                    this.Model.CurrentIPEndPoint.Port = value;
                }

                this.OnPropertyChanged(PortNumberPropertyName);
                this.EvaluateContext();
            }
        }

        /// <summary>
        /// Gets the message displayed after auto port forwarding.
        /// </summary>
        public string AutoPortForwardingMessage
        {
            get
            {
                return this.autoPortForwardingMessage;
            }

            private set
            {
                if (this.autoPortForwardingMessage != value)
                {
                    this.autoPortForwardingMessage = value;
                    this.OnPropertyChanged(AutoPortForwardingMessagePropertyName);
                }
            }
        }

        /// <summary>
        /// Gets the Port message.
        /// </summary>
        public string TestPortForwardingMessage
        {
            get
            {
                return this.testPortForwardingMessage;
            }
        }

        /// <summary>
        /// Gets or sets the Port Message Color.
        /// </summary>
        public string TestPortForwardingMessageColor
        {
            get
            {
                return this.testPortForwardingMessageColor;
            }

            set
            {
                if (value != this.testPortForwardingMessageColor)
                {
                    this.testPortForwardingMessageColor = value;
                    this.OnPropertyChanged(TestPortForwardingMessageColorPropertyName);
                    this.EvaluateContext();
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether is valid context.
        /// </summary>
        public bool IsValid
        {
            get
            {
                // A running port test blocks the page even when everything else is valid.
                return this.Valid && !this.IsTestInProgress;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the port test is in progress.
        /// </summary>
        public bool IsTestInProgress
        {
            get
            {
                return this.isTestInProgress;
            }

            set
            {
                // There is no equality check, so every assignment raises all three notifications.
                // IsValid and ShowTestPortForwardingMessage both depend on this value.
                this.isTestInProgress = value;
                this.OnPropertyChanged(IsTestInProgressPropertyName);
                this.OnPropertyChanged(IsValidPropertyName);
                this.OnPropertyChanged(ShowTestPortForwardingMessagePropertyName);
            }
        }

        /// <summary>
        /// Gets or sets the Port Forward URL.
        /// </summary>
        public string PortForwardUrl { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not to show the link to port forwarding
        /// instructions.
        /// </summary>
        public bool IsPortForwardHelpVisible
        {
            get
            {
                return this.isPortForwardHelpVisible;
            }

            set
            {
                if (value != this.isPortForwardHelpVisible)
                {
                    this.isPortForwardHelpVisible = value;
                    this.OnPropertyChanged(IsPortForwardHelpVisiblePropertyName);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the port forwarding has been evaluated or not.
        /// Port forwarding will be evaluated when the page first opens up and we don't want to evaluate
        /// port forwarding again when the user comes back to this page. If the user wants to test port
        /// forwarding again, we will provide a way to for the user to test port forwarding again.
        /// </summary>
        internal bool PortForwardingEvaluated { get; set; }

        /// <summary>
        /// Tell the delegate it is about to advance to the next configuration wizard step.
        /// </summary>
        /// <returns>result of this method.</returns>
        public override bool CanProceed()
        {
            this.BusyMessage = Resources.ContributionFolderSpaceBusyMessage;
            // The free-space check runs at most once per path. The Path setter clears the flag, so
            // a new folder is checked again.
            if (!this.Model.IsContributionFreeSpaceChecked)
            {
                this.Model.CheckContributionVolumeFreeSpace();
            }

            long effectiveFreeSpace = this.GetEffectiveFreeSpace();

            // Whole pledge ticks only: the tick interval must be non-zero, and integer division
            // rounds down. For example, a 5 GiB interval and 23 GiB of effective free space give 4
            // ticks.
            long numPledgeTicks = effectiveFreeSpace / (this.Model.PledgeTickInterval * Application.Constants.BytesPerGiB);
            // Turns the whole ticks back into bytes. Continuing the example, 4 ticks of 5 GiB give
            // a 20 GiB quota, so the leftover 3 GiB is never pledged.
            long storageQuota = numPledgeTicks * this.Model.PledgeTickInterval * Application.Constants.BytesPerGiB;

            // The quota can only be lowered here, never raised, so a pledge that still fits in
            // free space is kept as chosen.
            if (storageQuota < this.Model.SelectedStorageQuota)
            {
                this.Model.SelectedStorageQuota = storageQuota;
            }

            // Always returns true. Shrinking an oversized quota is this method's only effect.
            return true;
        }

        /// <summary>
        /// Dispatches activation behavior.
        /// Attempt to establish port forwarding and confirm connectivity to the Velvarel service.
        /// </summary>
        public override void OnActivated()
        {
            // An empty black message clears any result left from an earlier visit.
            this.BusyMessage = Resources.EnablePortForwardingBusyMessage;
            this.MessageUpdate(string.Empty, BlackColor);

            if (this.Model.CurrentIPEndPoint != null)
            {
                // The endpoint port is copied without the range check the PortNumber setter
                // applies.
                this.Model.CurrentIPEndPoint.Port = this.PortNumber;
            }

            // Try to configure port forwarding only one time.
            if (!this.PortForwardingEvaluated)
            {
                // Mapping is attempted once per instance. The flag is set even when the attempt
                // fails, and later retries go through TestPortForwardingCommand.
                this.TryEnablePortForwarding();
                this.PortForwardingEvaluated = true;
            }

            this.EvaluateContext(NavigationDirection.Initializing);
        }

        /// <summary>
        /// Dispatches activation behavior.
        /// </summary>
        /// <param name="direction">indicates which direction we're navigating in the wizard.</param>
        public override void OnNavigatingAway(NavigationDirection direction)
        {
            // NOTE: Special handling for Non UP network scenario. We need to support UNC paths with spaces, so changing the regex pattern
            // was out of scope for the 3.6.x release. Replace any spaces with non-breaking spaces (\u00A0) to avoid impacting existing
            // functionality. Similarly for mapped drives, we will convert them at node start time.
            if (direction == NavigationDirection.Next && ViewModelUtils.PathContainsInvalidCharacters(this.Path))
            {
                // Assigning through Path re-runs the trimming, UNC conversion and validation on
                // the replaced value.
                this.Path = ViewModelUtils.ReplaceInvalidPathCharacters(this.Path);
            }

            // The test HTTP server lives only while this page is shown. Leaving in any direction
            // stops it.
            this.StopHttpServer();
            this.EvaluateContext(direction);
        }

        /// <summary>
        /// Initialize a list of step actions based upon conditions.
        /// Additional conditions should be created as needed.
        /// </summary>
        protected override void EvaluateContext()
        {
            // Treated as an on-page evaluation, so the free-space flag is not required.
            this.EvaluateContext(NavigationDirection.Initializing);
        }

        /// <summary>
        /// Delegate method that is executed back when the model has completed discovery.
        /// </summary>
        /// <param name="sender">The NodeConfigurationMachineModel that completed discovery.</param>
        /// <param name="e">Additional event arguments.</param>
        protected override void ModelDiscoveryCompletedHandler(object sender, EventArgs e)
        {
            this.EvaluateContext(NavigationDirection.Initializing);
        }

        /// <summary>
        /// Releases the Win32 resources and optionally releases managed resources too.
        /// </summary>
        /// <param name="disposing">true to release both managed and Win32 resources;
        /// false to release only Win32 resources.</param>
        protected override void Dispose(bool disposing)
        {
            try
            {
                // The host is stopped only on an explicit dispose. The base cleanup runs even if
                // stopping throws.
                if (disposing)
                {
                    this.StopHttpServer();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Determines if the port is open and set IsValidPort flag.
        /// </summary>
        /// <param name="state">Wait thread callback state argument.</param>
        private void InitializeSettings(object state)
        {
            // This work item is queued from the constructor, so it can run after the page has been
            // disposed.
            if (this.IsDisposed)
            {
                return;
            }

            // Discovery failures are logged and otherwise ignored, so the default folder logic
            // below still runs.
            try
            {
                if (this.portMapper != null)
                {
                    this.portMapper.StartDeviceDiscovery(15);
                }
            }
            catch (Exception ex) when (!ExceptionUtil.IsFatal(ex))
            {
                Log.WarnFormat("Could not initialize port forwarding. Check the contribution service. {0}", ex);
            }

            // Set the default folder only if the user hasn't changed the folder and is passed in.
            if (this.setDefaultFolder && string.IsNullOrEmpty(this.Path))
            {
                // The default is applied only when the caller asked for it and no path has been
                // set by then, so a user's choice is not overwritten.
                this.Path = ContributionSettings.GetDefaultContributionFolder();
            }
            else
            {
                Log.DebugFormat("Default path is not being set. this.setDefaultFolder = {0}, this.Path = {1}.", this.setDefaultFolder, this.Path);
            }
        }

        /// <summary>
        /// Try to enable port forwarding for the given port.
        /// </summary>
        private void TryEnablePortForwarding()
        {
            EnablePortResult result = null;
            try
            {
                if (this.portMapper != null)
                {
                    // The port is cast to ushort, so a value outside 0–65535 wraps. For example,
                    // 70000 becomes 4464.
                    result = this.portMapper.EnablePortMapping((ushort)this.PortNumber, true, false);
                }
            }
            catch (Exception ex) when (!ExceptionUtil.IsFatal(ex))
            {
                Log.ErrorFormat("Failed to enable the port mapping. The contribution service may not be running. {0}", ex);
            }

            // A missing mapper and a thrown exception both end here with a null result. Either is
            // reported as a service failure on the current port.
            if (result == null)
            {
                result = new EnablePortResult() { Port = (ushort)this.PortNumber, Status = EnablePortStatus.ContributionServiceFailure };
            }

            // The mapper may hand back a different port. Assigning through PortNumber stores it in
            // settings and, when valid, on the endpoint.
            this.PortNumber = result.Port;

            switch (result.Status)
            {
                // A disabled status still counts as success when an external device was found.
                // Only without a device is the option offered.
                case EnablePortStatus.PortForwardingDisabled:
                    if (result.ExternalDeviceFound)
                    {
                        this.AutoPortForwardingMessage = Resources.PortForwardingSuccessMessage;
                        this.ShowPortForwardingOption = false;
                    }
                    else
                    {
                        this.AutoPortForwardingMessage = Resources.PortForwardingPrivateNetworkMessage;
                        this.ShowPortForwardingOption = true;
                    }

                    break;
                case EnablePortStatus.ContributionServiceFailure:
                case EnablePortStatus.ExternalDeviceNotFound:
                case EnablePortStatus.FailedToEnable:
                case EnablePortStatus.InvalidPortNumber:
                default:
                    this.AutoPortForwardingMessage = Resources.PortForwardingGenericErrorMessage;
                    this.ShowPortForwardingOption = true;
                    break;
            }

            // The port warning bubble is shown exactly when the manual port forwarding option is
            // shown.
            this.PortNumberMoreInfo.IsVisible = this.ShowPortForwardingOption;

            // Every outcome that offers the manual option is logged as an error. Everything else
            // is logged as info.
            if (this.ShowPortForwardingOption)
            {
                Log.ErrorFormat("{0}. {1}", this.AutoPortForwardingMessage, result);
            }
            else
            {
                Log.InfoFormat("{0}. {1}", this.AutoPortForwardingMessage, result);
            }
        }

        /// <summary>
        /// Update a text field with a reason why the Netext Action should not be executed, and a binary condition which is used to
        /// determine whether or not the action can execute.
        /// </summary>
        /// <param name="navigationDirection">indicates which direction we're navigating in the wizard.</param>
        private void EvaluateContext(NavigationDirection navigationDirection)
        {
            // Evaluate Remote folder path
            bool pathValid = !String.IsNullOrEmpty(this.Path);

            // Check if either one CC or password is supplied but not both
            bool credentialValid = !String.IsNullOrEmpty(this.CredentialsCollector.UserName) == !String.IsNullOrEmpty(this.CredentialsCollector.Password);

            // If we are on the page, don't validate the contribution folder again
            if (this.Selected == true && navigationDirection == NavigationDirection.Initializing)
            {
                this.Valid = pathValid && credentialValid && PortMapper.IsValidPort(this.PortNumber);
            }
            else
            {
                this.Valid = pathValid && credentialValid && this.Model.IsContributionFreeSpaceChecked && PortMapper.IsValidPort(this.PortNumber);
            }

            // The page applies only when the Contribution flag is among the model's node types.
            this.Applicable = (this.Model.NodeTypes & NodeTypes.Contribution) == NodeTypes.Contribution;

            // IsValid combines Valid with IsTestInProgress, so it is raised here for bindings to
            // re-read it.
            this.OnPropertyChanged(IsValidPropertyName);
        }

        /// <summary>
        /// Show a dialog box to choose a folder from.
        /// </summary>
        private void Browse()
        {
            // FileDialogService must be assigned before this command runs. Path changes only when
            // the dialog reports success.
            this.FileDialogService.Description = Resources.ContributionFolderBrowseDialogDescription;
            if (this.FileDialogService.FolderBrowserDialog())
            {
                this.Path = this.FileDialogService.Path;
            }
        }

        /// <summary>
        /// Called when we have connection information available for a Contributon Pledge Percentage seelction.
        /// </summary>
        /// <param name="sender">the sender.</param>
        /// <param name="e">the arguments.</param>
        private void ContributionPledgeChanged(object sender, EventArgs e)
        {
            // A quota change re-validates as on-page.
            this.EvaluateContext(NavigationDirection.Initializing);
        }

        /// <summary>
        /// Called when the VM UserName is changed so that the Model value can be changed too
        /// </summary>
        /// <param name="sender">the sender.</param>
        /// <param name="e">the arguments.</param>
        private void UserNameChanged(object sender, EventArgs e)
        {
            // Credentials are created before assignment and dropped again afterwards if both
            // fields are empty. Empty credentials are therefore never stored.
            EnsureCredentialsExistOnModel();

            this.Model.NodeSettings.Contribution.Credentials.UserName = this.CredentialsCollector.UserName;
            this.ClearCredentialsFromModelIfNeeded();

            this.EvaluateContext();
        }

        /// <summary>
        /// Called when the VM Password is changed so that the Model value can be changed too
        /// </summary>
        /// <param name="sender">the sender.</param>
        /// <param name="e">the arguments.</param>
        private void PasswordChanged(object sender, EventArgs e)
        {
            // Same create, assign, clear order as for the user name.
            EnsureCredentialsExistOnModel();

            this.Model.NodeSettings.Contribution.Credentials.Password = this.CredentialsCollector.Password;
            this.ClearCredentialsFromModelIfNeeded();

            this.EvaluateContext();
        }

        /// <summary>
        /// If we don't have a CredentialsSettings for the contribution config, then create a new one
        /// </summary>
        private void EnsureCredentialsExistOnModel()
        {
            if (this.Model.NodeSettings.Contribution.Credentials == null)
            {
                this.Model.NodeSettings.Contribution.Credentials = new CredentialsSettings();
            }
        }

        /// <summary>
        /// If we have a CredentialsSettings with empty username and password, set it to null to prevent saving on settings
        /// </summary>
        private void ClearCredentialsFromModelIfNeeded()
        {
            var credentials = this.Model.NodeSettings.Contribution.Credentials;
            if (credentials != null && string.IsNullOrEmpty(credentials.UserName) && string.IsNullOrEmpty(credentials.Password))
            {
                this.Model.NodeSettings.Contribution.Credentials = null;
            }
        }

        /// <summary>
        /// Check if the path is for a remote/mapped drive, and enable/disable credentials CC as needed
        /// </summary>
        private void CheckPathForLocalOrRemote()
        {
            // A mapped drive is rewritten to its UNC path. The remote check is then repeated on
            // the new value, so credentials become applicable for it.
            if (!ViewModelUtils.IsPathRemote(this.Path) && ViewModelUtils.IsPathMappedDrive(this.Path))
            {
                this.Path = ViewModelUtils.GetUncPath(this.Path);
            }

            this.CredentialsCollector.IsApplicable = ViewModelUtils.IsPathRemote(this.Path);
        }

        /// <summary>
        /// This method provides an async wrapper for testing the port forwarding.
        /// </summary>
        private void TestPortForwardingAsync()
        {
            // We need to restart the HTTP server here because the port number may have been changed.
            this.RestartHttpServer();
            // The test itself runs off the calling thread. IsTestInProgress keeps the page blocked
            // meanwhile.
            ThreadPool.QueueUserWorkItem(this.TestPortForwarding);
        }

        /// <summary>
        /// Determines if the port is open and set validPort flag.
        /// </summary>
        /// <param name="unused">Wait thread callback state argument.</param>
        private void TestPortForwarding(object unused)
        {
            if (this.IsDisposed)
            {
                return;
            }

            try
            {
                // The result is cleared first so that a throwing test cannot leave an earlier
                // success in place.
                this.nodeTestResult = null;
                this.IsTestInProgress = true;
                this.IsPortForwardHelpVisible = false;

                this.nodeTestResult = this.Model.TestPortForwarding(this.Model.CurrentIPEndPoint);
            }
            catch (Exception ex) when (!ExceptionUtil.IsFatal(ex))
            {
                Log.ErrorFormat("Failed to test port forwarding. {0}", ex);
            }
            finally
            {
                // A null result counts as failure, which covers an exception thrown by the test.
                if (this.nodeTestResult != null && this.nodeTestResult.TestResult == Velvarel.Control.Client.Model.NodeTestResult.Working)
                {
                    this.MessageUpdate(Resources.TestPortForwardingMessageSuccess, GreenColor);

                    // Make sure the port forwarding help is hidden
                    this.IsPortForwardHelpVisible = false;
                }
                else
                {
                    this.MessageUpdate(Resources.TestPortForwardingMessageFailure, RedColor);
                    this.IsPortForwardHelpVisible = true;
                }

                // Making this different from IsValid is required to enable the buttons after the test is complete!
                this.IsTestInProgress = false;
                this.EvaluateContext();
            }
        }

        /// <summary>
        /// Restart the http server.
        /// </summary>
        private void RestartHttpServer()
        {
            SimpleStatisticsService statisticsService = new SimpleStatisticsService(this.serviceHost);
            if (this.serviceHost != null)
            {
                // The old host is stopped before a new one is created on the endpoint's port.
                this.serviceHost.Stop(null);
            }

            try
            {
                // A null endpoint or a failed bind lands in the catch. The host is then left null
                // and the test reports failure.
                this.serviceHost = new RestfulServiceHost(this.Model.CurrentIPEndPoint.Port, false);
                this.serviceHost.Register("Stats", statisticsService);
                this.serviceHost.Start();
            }
            catch
            {
                // error will be displayed by the caller.
                this.serviceHost = null;
            }
        }

        /// <summary>
        /// Stop the http server.
        /// </summary>
        private void StopHttpServer()
        {
            // Safe to call repeatedly, since the field is cleared after stopping. It is called
            // both when navigating away and on dispose.
            if (this.serviceHost != null)
            {
                this.serviceHost.Stop(null);
                this.serviceHost = null;
            }
        }

        /// <summary>
        /// Update the port message.
        /// </summary>
        /// <param name="message">The message to display.</param>
        /// <param name="messageColor">The message color to use.</param>
        private void MessageUpdate(string message, string messageColor = BlackColor)
        {
            // The message notification is raised on every call, even for the same text.
            this.testPortForwardingMessage = message;
            this.OnPropertyChanged(TestPortForwardingMessagePropertyName);

            // The backing field is written directly, which bypasses the color setter and its
            // EvaluateContext call. The notification fires only on an actual change.
            if (messageColor != this.testPortForwardingMessageColor)
            {
                this.testPortForwardingMessageColor = messageColor;
                this.OnPropertyChanged(TestPortForwardingMessageColorPropertyName);
            }
        }
    }
}
