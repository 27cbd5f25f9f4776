/*
 * Configures a node machine against a cloud control service and stores the result in a local
 * "node" configuration section. The constructor opens node.config beside the executing assembly
 * and picks a clean or migrate install from whether that section exists. LogIn then authenticates
 * and loads, in order, the caller's endpoint, organization limits, existing nodes, customers,
 * folders and throttle constants, and finally reads the node's cloud state when a local
 * configuration exists. ApplySettings pushes the selections back: it creates the customer,
 * creates, updates or restores the node, saves, reconciles sync folders and restarts the services.
 * Most methods share CloudClient, Node and NodeSettings, and report failures through IsError and
 * ErrorMessage rather than by throwing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using Velvarel.Control.Client;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Configuration;
using Velvarel.Core.Rest;
using Velvarel.Node.Application;
using Velvarel.Node.Configuration.Properties;
using log4net;
using FS = Velvarel.Core.FS;

namespace Velvarel.Node.Configuration
{
    using Node = Velvarel.Control.Client.Model.Node;

    public sealed class MachineConfigModel : MachineConfigModelBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(MachineConfigModel));

        /// <summary>
        /// Rejects any URL that doesn't parse as an absolute URI. Local discovery runs next and may
        /// replace CloudAddress with the server address saved in an existing configuration.
        /// </summary>
        public MachineConfigModel(string cloudUrl)
        {
            // Default constructor processing.
            Uri uri;
            if (!Uri.TryCreate(cloudUrl, UriKind.Absolute, out uri))
            {
                log.ErrorFormat("Bad cloud URL passed in: {0}", cloudUrl);
                throw new ArgumentException("cloudUrl");
            }

            // CloudAddress must be set before DiscoverExistingConfig, because a newly created
            // NodeSettings section takes its ServerAddress from it.
            CloudAddress = uri;
            LoggedIn = false;

            DiscoverExistingConfig();
            // The default pledge step is set after discovery. LogIn can lower it to 1 for
            // organizations whose free quota isn't a multiple of 5 GiB.
            PledgeTickInterval = 5;
        }

        /// <summary>
        /// Reports 0 when the node has no storage part; UpdateNodes sets StorageNode to null for
        /// nodes that don't contribute storage.
        /// </summary>
        public override long CommittedStorageQuota
        {
            get
            {
                return Node.StorageNode != null
                    ? Node.StorageNode.PledgedSpace
                    : 0;
            }
        }

        public override long ContributedSpace
        {
            get
            {
                return Node.StorageNode != null
                    ? Node.StorageNode.ComputedContributedSpace
                    : 0;
            }
        }

        /// <summary>
        /// LogIn sets this to an authenticated client. CreateOrRetrieveOrganization, ActivateUser
        /// and both RetrieveUser overloads replace it with a client built from empty credentials,
        /// and each later cloud call in the class uses whichever client was stored last.
        /// </summary>
        private CloudControlClient CloudClient { get; set; }

        /// <summary>
        /// Unique configuration for this node.
        /// </summary>
        private System.Configuration.Configuration Configuration { get; set; }

        /// <summary>
        /// Sync/storage helpers test three separate flag sets: NodeTypes (the current selection),
        /// NodeTypesDesired and ExistingNodeTypes (what the node had when discovered).
        /// </summary>
        private bool IsSyncNode
        {
            get { return IsNodeType(NodeTypes, NodeTypes.Sync); }
        }

        private bool IsStorageNode
        {
            get { return IsNodeType(NodeTypes, NodeTypes.Storage); }
        }

        private bool IsSyncNodeDesired
        {
            get { return IsNodeType(NodeTypesDesired, NodeTypes.Sync); }
        }

        private bool IsExistingSyncNode
        {
            get { return IsNodeType(ExistingNodeTypes, NodeTypes.Sync); }
        }

        private bool IsStorageNodeDesired
        {
            get { return IsNodeType(NodeTypesDesired, NodeTypes.Storage); }
        }

        private bool IsExistingStorageNode
        {
            get { return IsNodeType(ExistingNodeTypes, NodeTypes.Storage); }
        }

        /// <summary>
        /// A second call after a successful login returns true at once and skips discovery. Each
        /// step runs through PerformRetrieval, so the first REST failure stops the sequence with
        /// IsError and ErrorMessage set. Exceptions other than RestfulException propagate. LoggedIn
        /// turns true only after every step succeeds.
        /// </summary>
        public override bool LogIn(string userName, string password)
        {
            if (LoggedIn)
            {
                return true;
            }

            // The error state is cleared first because PerformRetrieval reports success as
            // !IsError, so an earlier failure would otherwise fail every step.
            IsError = false;
            ErrorMessage = string.Empty;

            // The private overload returns null after a failed login and has already set IsError
            // and ErrorMessage.
            CloudClient = LogIn(null, CloudAddress, userName, password);
            if (CloudClient == null)
            {
                return false;
            }

            log.Info("Retrieving current IP EndPoint...");
            if (!PerformRetrieval(() =>
            {
                // The echo reply carries the endpoint as the cloud sees this machine. A null reply
                // leaves CurrentIPEndPoint unchanged.
                var result = CloudClient.EndEcho(CloudClient.BeginEcho(null, null));
                if (result != null)
                {
                    CurrentIPEndPoint = result.EndPoint;
                }
            }, Resources.ErrorDiscoverIPEndPoint))
            {
                return false;
            }

            log.Info("Retrieving logged in user information...");
            if (!PerformRetrieval(() =>
            {
                var user = CloudClient.EndRetrieveUser(CloudClient.BeginRetrieveUser(userName, null, null));
                var org = user.ManagerOrganization;
                LoggedInUserType = org.Type;
                IsRestrictedAccount = org.Restricted;
                FreePolicyConfigSettings = org.FreePolicyConfigSettings;

                // The free quota is the base allowance plus received credits times the storage per
                // credit. Example in GiB: base 10 and 2 credits of 5 give 20; 20 / 5 leaves no
                // remainder, so the tick stays 5. Base 12 gives 22 with a remainder of 2, so the
                // tick drops to 1. The GiB count comes from integer division, so any fraction of a
                // GiB is dropped before the remainder test.
                if (org.MaxFreeStorageWhenContributing > 0)
                {
                    var quota = org.MaxFreeStorageWhenContributing + ((ulong)org.StorageCreditsReceived * org.StoragePerCreditWhenContributing);
                    DatasetSizeFreeQuota = (long)quota;
                    if ((DatasetSizeFreeQuota / Constants.BytesPerGiB) % 5 != 0)
                    {
                        // Enable 1 GB pledge level for non-standard free tier customers.
                        PledgeTickInterval = 1;
                    }
                }
            }, Resources.ErrorDiscoverLoggedInUser))
            {
                return false;
            }
            
            log.Info("Retrieving existing nodes...");
            if (!PerformRetrieval(() =>
            {
                ExistingNodes = CloudClient.EndListNodes(CloudClient.BeginListNodes(null, null));
            }, Resources.ErrorDiscoverExistingNodes))
            {
                return false;
            }

            log.Info("Retrieving all customers...");
            if (!PerformRetrieval(() =>
            {
                Customers = CloudClient.EndListCustomers(CloudClient.BeginListCustomers(null, null, false));
            }, Resources.ErrorDiscoverCustomers))
            {
                return false;
            }

            log.Info("Retrieving all folders...");
            // Passes null where DiscoverCloudFolders passes Node.Id. GetCloudFolder,
            // ApplyCloudFolders and the mapping pruning all look folders up in this list.
            if (!PerformRetrieval(() => Folders = CloudClient.EndListFolders(CloudClient.BeginListFolders(null, null, null)), Resources.ErrorDiscoverCloudFolders))
            {
                return false;
            }

            log.Info("Retrieving throttle constants...");
            if (!PerformRetrieval(() =>
            {
                ThrottleConstants = CloudClient.EndRetrieveThrottleConstants(CloudClient.BeginRetrieveThrottleConstants(null, null));
            }, Resources.ErrorDiscoverThrottleConstants))
            {
                return false;
            }

            // Customers must already be loaded at this point, because RetrieveExistingNode looks
            // up the node's customer in that list.
            if (IsExistingConfig)
            {
                // Discover configuration from cloud
                if (!DiscoverCloudConfig())
                {
                    return false;
                }
            }
            else
            {
                // A new install starts with no customer association. ApplySettings creates one
                // only if the action is later changed to Create.
                SelectedCustomerAction = ModelObjectAction.Ignore;
            }

            // Listeners are notified before LoggedIn becomes true.
            OnModelDiscoveryCompleted();
            LoggedIn = true;
            return true;
        }

        /// <summary>
        /// Creates a consumer organization for the given email using a client with empty
        /// credentials, so no login call is made. The returned user id is cached in NodeSettings
        /// but is not written to disk until Save runs. A REST failure sets the error state, reports
        /// it and returns null. Any other non-fatal exception is logged and rethrown.
        /// </summary>
        public override Organization CreateOrRetrieveOrganization(string userName)
        {
            Organization organization = null;
            IsError = false;
            ErrorMessage = string.Empty;

            try
            {
                CloudClient = GetCloudControlClient(CloudAddress, String.Empty, String.Empty);

            
                var consumerOrganization = new Organization
                {
                    Type = OrganizationType.Consumer,
                    User = new User { Email = userName }
                };

                organization = CloudClient.EndCreateOrganization(CloudClient.BeginCreateOrganization(consumerOrganization, null, null));
                NodeSettings.UserIdCache = organization.User.Id.ToString();
            }
            catch (RestfulException ex)
            {
                var errorMessage = string.Format(CultureInfo.CurrentCulture, Resources.StatusMessageCreateOrRetrieveFailed, GetStatusCodeMessage(ex));
                IsError = true;
                ErrorMessage = errorMessage;
                OnStatusUpdate(null, errorMessage);
                return null;
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex)) throw;

                log.ErrorFormat("Failed to retrieve Organization for the userName: {0}. {1}", userName, ex);
                throw;
            }
            return organization;
        }

        /// <summary>
        /// Looks up a user by overlay id with an unauthenticated client. REST failures return null
        /// with the error state set. Unlike the string overload, other exceptions are rethrown.
        /// </summary>
        public override User RetrieveUser(OverlayId userId)
        {
            IsError = false;
            ErrorMessage = string.Empty;

            User user;
            try
            {
                CloudClient = GetCloudControlClient(CloudAddress, String.Empty, String.Empty);
                user = CloudClient.EndRetrieveUser(CloudClient.BeginRetrieveUser(userId, null, null));
            }
            catch (RestfulException ex)
            {
                var errorMessage = string.Format(CultureInfo.CurrentCulture, Resources.StatusMessageRetrieveUserFailed, GetStatusCodeMessage(ex));
                IsError = true;
                ErrorMessage = errorMessage;
                OnStatusUpdate(null, errorMessage);
                return null;
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex)) throw;

                log.ErrorFormat("Failed to retrieve User with userId: {0}. {1}", userId, ex);
                throw;
            }
            return user;
        }

        /// <summary>
        /// Activates the user carried by sourceOrg, then fetches the updated user by email and
        /// wraps it in a new consumer Organization. A null result means activation or the follow-up
        /// lookup failed. Non-REST, non-fatal exceptions are only logged, and IsError stays false
        /// in that case.
        /// </summary>
        public override Organization ActivateUser(Organization sourceOrg)
        {
            Organization organization = null;
            User user = null;

            IsError = false;
            ErrorMessage = string.Empty;
            try
            {
                CloudClient = GetCloudControlClient(CloudAddress, String.Empty, String.Empty);

                if (sourceOrg != null && sourceOrg.User != null)
                {
                    user = sourceOrg.User;
                }
                CloudClient.EndActivateUser(CloudClient.BeginActivateUser(user, null, null));

                // The nested lookup clears and may set IsError and ErrorMessage again, and it
                // replaces CloudClient. When it returns null, this method returns null as well.
                var modifiedUser = RetrieveUser(sourceOrg.User.Email);
                if (modifiedUser != null)
                {
                    organization = new Organization
                        {
                            Type = OrganizationType.Consumer,
                            User = modifiedUser,
                        };
                }
            }
            catch (RestfulException ex)
            {
                var errorMessage = string.Empty;
                // Failures that carry no HTTP status are treated as ServiceUnavailable. Only 403
                // selects the activation-failed message; every other code selects the validation
                // message.
                var code = System.Net.HttpStatusCode.ServiceUnavailable;
                if (ex.Status == RestfulStatus.HttpStatus)
                {
                    code = ex.StatusCode;
                }

                errorMessage = (code == System.Net.HttpStatusCode.Forbidden) ? Resources.StatusMessageActivationFailed : Resources.StatusMessageActivationValidationFailed;
                IsError = true;
                ErrorMessage = errorMessage;
                OnStatusUpdate(null, errorMessage);
                return null;
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex)) throw;

                log.ErrorFormat("Failed to activate User for the userName: {0}. {1}", user.Email, ex);
                return null;
            }
            return organization;
        }

        /// <summary>
        /// Uses the unauthenticated lookup endpoint. REST failures set the error state and are
        /// reported. Other non-fatal exceptions are logged and null is returned, with IsError left
        /// false.
        /// </summary>
        public override User RetrieveUser(string userName)
        {
            IsError = false;
            ErrorMessage = string.Empty;

            User user;
            try
            {
                CloudClient = GetCloudControlClient(CloudAddress, string.Empty, string.Empty);
                user = CloudClient.EndRetrieveUserUnauthenticated(CloudClient.BeginRetrieveUserUnauthenticated(userName, null, null));
            }
            catch (RestfulException ex)
            {
                var errorMessage = string.Format(CultureInfo.CurrentCulture, Resources.StatusMessageCreateOrRetrieveFailed, GetStatusCodeMessage(ex));
                IsError = true;
                ErrorMessage = errorMessage;
                OnStatusUpdate(null, errorMessage);
                return null;
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex)) throw;

                log.ErrorFormat("Failed to retrieve User for the userName: {0}. {1}", userName, ex);
                return null;
            }
            return user;
        }

        /// <summary>
        /// Steps run in a fixed order. The customer is created first because UpdateNodes copies
        /// SelectedCustomer.Id. The node is created or updated before folders because new folders
        /// are created under Node.Id. Saves happen after each stage so that the node id and folder
        /// ids are on disk even if a later step fails. A failed customer, node or folder step
        /// returns false before any service is touched.
        /// </summary>
        public override bool ApplySettings(StatusUpdate statusUpdateHandler)
        {
            if (SelectedCustomerAction == ModelObjectAction.Create &&
                !CreateCustomer(statusUpdateHandler))
            {
                return false;
            }

            if (!UpdateNodes(statusUpdateHandler))
            {
                return false;
            }
            
            // Save the OverlayID to NodeSettings immedately after NodeUpdated
            Save();

            if (IsSyncNode)
            {
                if (!ApplyCloudFolders(statusUpdateHandler))
                {
                    return false;
                }

                // Save SyncFolderMapping immediately after the folder updated
                Save();
            }

            // mayProceed turns true when any restart fails, and the method returns its negation.
            // Both restarts are attempted even if the first one fails.
            var mayProceed = false;
            if (IsStorageNode &&
                !RestartService(statusUpdateHandler,
                    "velvarelcontrib",
                    Resources.ServiceDisplayNameContribution,
                    "velvarelcontrib.log",
                    GetContribExitCodeErrorMessage))
            {
                mayProceed = true;
            }

            if (IsSyncNode &&
                !RestartService(statusUpdateHandler,
                    "velvarelsync",
                    Resources.ServiceDisplayNameSync,
                    "velvarelsync.log",
                    GetSyncExitCodeErrorMessage))
            {
                mayProceed = true;
            }

            // A failure to start the updater is only logged and does not change the return value.
            log.Info("Ensuring updater service is running...");
            try
            {
                ServiceController.StartService("velvarelupdater");
                log.Info("Updater service started.");
            }
            catch (Exception exception)
            {
                if (ExceptionUtil.IsFatal(exception)) throw;

                log.Error(exception);
            }
            return !mayProceed;
        }

        /// <summary>
        /// Throws if the folder list hasn't been loaded by LogIn. Returns null when no folder has
        /// the mapping's RemoteFolderId. SingleOrDefault throws if more than one folder shares that
        /// id.
        /// </summary>
        public override Folder GetCloudFolder(SyncFolderMapping fm)
        {
            if (fm == null)
            {
                throw new ArgumentNullException("fm");
            }

            if (Folders == null)
            {
                throw new InvalidOperationException();
            }
            return Folders.SingleOrDefault(folder => folder.Id == fm.RemoteFolderId);
        }

        /// <summary>
        /// Restore needs a node id and reads the node from the cloud, so it depends on a
        /// CloudClient from LogIn. Other install types rebuild the local model only when there is
        /// no Node yet or the type changed. The method clears neither IsError nor ErrorMessage, so
        /// an error left by an earlier operation also makes it return false.
        /// </summary>
        public override bool SetInstallType(InstallType installType, OverlayId? nodeId)
        {
            // Cleared first so that it is true only after a successful restore discovery in this
            // call.
            RestoreNodeDiscovered = false;
            log.InfoFormat("Setting install type to {0}, nodeId = {1}", installType, nodeId == null ? "<null>" : nodeId.Value.ToString());

            if (installType == InstallType.Restore)
            {
                if (nodeId == null)
                {
                    throw new ArgumentNullException("nodeId");
                }

                IsExistingConfig = true;
                NodeSettings.NodeId = nodeId.Value;
                NodeSettings.Sync.FolderMappings = new SyncFolderMappingCollection();
                // DiscoverCloudConfig replaces Node and derives the node type flags from the cloud
                // copy. It also rebuilds the now-empty folder mappings from the folders the node
                // can reach.
                RestoreNodeDiscovered = DiscoverCloudConfig();
            }
            else if (Node == null || InstallType != installType)
            {
                // Both parts are created so that either role can be selected. UpdateNodes later
                // sets the unselected part to null before sending the node.
                Node = new Node
                {
                    SyncNode = new SyncNode(),
                    StorageNode = new StorageNode()
                };

                // Clean starts as a new sync-only node with no mappings and a reset NodeId. Every
                // other non-restore type takes its roles from the Enabled flags already saved in
                // NodeSettings.
                if (installType == InstallType.Clean)
                {
                    IsExistingConfig = false;
                    NodeSettings.Sync.FolderMappings = new SyncFolderMappingCollection();
                    ExistingNodeTypes = default(NodeTypes);
                    NodeTypesDesired = NodeTypes.Sync;
                    NodeSettings.NodeId = new OverlayId();
                }
                else
                {
                    IsExistingConfig = true;
                    ExistingNodeTypes = default(NodeTypes);
                    NodeTypesDesired = default(NodeTypes);

                    // UpdateNodes writes these Enabled flags after a successful node operation,
                    // which is how a migrate install sees the roles chosen on a previous run.
                    if (NodeSettings.Sync.Enabled)
                    {
                        ExistingNodeTypes |= NodeTypes.Sync;
                        NodeTypesDesired |= NodeTypes.Sync;
                    }

                    if (NodeSettings.Contribution.Enabled)
                    {
                        ExistingNodeTypes |= NodeTypes.Storage;
                        NodeTypesDesired |= NodeTypes.Storage;
                    }
                }
            }

            InstallType = installType;
            OnModelDiscoveryCompleted();
            return !IsError;
        }

        /// <summary>
        /// Needs the logged-in CloudClient. When the REST call fails, or IsError is already set
        /// from earlier, the result is the empty one created here, marked ServiceFailed.
        /// </summary>
        public override NodeConnectivityTestResult TestPortForwarding(IPEndPoint endPoint)
        {
            var nodeTestResult = new NodeConnectivityTestResult();
            if (!PerformRetrieval(() =>
            {
                nodeTestResult = CloudClient.EndTestPortForwarding(CloudClient.BeginTestPortForwarding(endPoint, null, null));
            }, Resources.ErrorTestPortForwarding))
            {
                nodeTestResult.TestResult = NodeTestResult.ServiceFailed;
            }

            return nodeTestResult;
        }

        /// <summary>
        /// Resolves the free space for the current user on the fragment store path. On any
        /// non-fatal error the space is recorded as 0. The exception is logged before the fatal
        /// check, so fatal errors are logged too. The checked flag and the event fire in both
        /// outcomes.
        /// </summary>
        public override void CheckContributionVolumeFreeSpace()
        {
            log.InfoFormat("Checking contribution volume free space for {0}...", NodeSettings.Contribution.FragmentStorePath);

            try
            {
                ContributionVolumeFreeSpace = PathInfo.FreeSpaceForThisUser(NodeSettings.Contribution.FragmentStorePath);
                log.InfoFormat("Contribution volume free space retrieved: {0} bytes", ContributionVolumeFreeSpace);
            }
            catch (Exception exception)
            {
                log.ErrorFormat("Caught exception checking contribution volume free space. {0}", exception);
                if (ExceptionUtil.IsFatal(exception)) throw;

                ContributionVolumeFreeSpace = 0;
            }

            IsContributionFreeSpaceChecked = true;
            OnContributionFreeSpaceChecked();
        }

        /// <summary>
        /// Calls Save to ensure the values are retained for code outside of the application, such as the post processor.
        /// </summary>
        internal void ForceSave()
        {
            Save();
        }

        /// <summary>
        /// Writes the whole mapped configuration, including the "node" section. Changes to
        /// NodeSettings are kept in memory until this runs.
        /// </summary>
        protected override void Save()
        {
            Configuration.Save();
        }

        /// <summary>
        /// Every status message is logged. The handler may be null, as it is for LogIn and the user
        /// and organization calls.
        /// </summary>
        private static void OnStatusUpdate(StatusUpdate statusUpdateHandler, string message)
        {
            log.Info(message);
            if (statusUpdateHandler != null) statusUpdateHandler(message);
        }

        /// <summary>
        /// Logs the exception, then formats the status as its number and enum name, for example 403
        /// and Forbidden. A failure that isn't an HTTP status shows as 503 ServiceUnavailable.
        /// </summary>
        private static string GetStatusCodeMessage(RestfulException ex)
        {
            log.Error(ex);

            var code = System.Net.HttpStatusCode.ServiceUnavailable;
            if (ex.Status == RestfulStatus.HttpStatus)
            {
                code = ex.StatusCode;
            }

            return string.Format(CultureInfo.CurrentCulture, Resources.HttpStatusCodeMessage, (int)code, code);
        }

        /// <summary>
        /// BackupOnly needs Write and DownloadOnly needs Read. BiDirectional and any other value
        /// fall back to Write.
        /// </summary>
        private static FolderOperation MinRequiredOperation(SyncFolderDirection direction)
        {
            if (direction == SyncFolderDirection.BackupOnly) return FolderOperation.Write;
            if (direction == SyncFolderDirection.DownloadOnly) return FolderOperation.Read;

            // Direction is BiDirectional or otherwise unexpected
            return FolderOperation.Write;
        }

        /// <summary>
        /// A Write requirement is met only by Write, and a Read requirement by any permission
        /// except None. Example: DownloadOnly with a Write grant passes; BackupOnly with a Read
        /// grant fails. The default branch is never reached, because MinRequiredOperation returns
        /// only Write or Read.
        /// </summary>
        private static bool PermissionsAdequateForDirection(FolderOperation permissionOperation, SyncFolderDirection direction)
        {
            // ReSharper disable once SwitchStatementMissingSomeCases
            switch (MinRequiredOperation(direction))
            {
                case FolderOperation.Write:
                    return permissionOperation == FolderOperation.Write;

                case FolderOperation.Read:
                    return permissionOperation != FolderOperation.None;

                default:
                    return false;
            }
        }

        /// <summary>
        /// True only when every bit of nodeType is set in config. Example: Sync|Storage tested for
        /// Sync gives true; Storage tested for Sync gives false. A nodeType of 0 always gives true.
        /// </summary>
        private static bool IsNodeType(NodeTypes config, NodeTypes nodeType)
        {
            return (config & nodeType) == nodeType;
        }

        /// <summary>
        /// Logs in only when both the user name and the password are non-empty. Every caller in
        /// this class passes empty strings, so the client is returned without authenticating.
        /// Non-fatal errors are logged and return null.
        /// </summary>
        private CloudControlClient GetCloudControlClient(Uri cloudAddress, string userName, string password)
        {
            try
            {
                var cloudControlClient = new CloudControlClient(cloudAddress, userName, password);

                if (!string.IsNullOrEmpty(userName) &&
                    !string.IsNullOrEmpty(password))
                {
                    cloudControlClient.EndLogin(cloudControlClient.BeginLogin(null, null));
                }

                return cloudControlClient;
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex)) throw;

                log.ErrorFormat("Could not update the cloud client. {0}", ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Only a RestfulException from the login call is caught and turned into a null result with
        /// the error state set. Exceptions from the client constructor, or other login errors,
        /// propagate to the caller.
        /// </summary>
        private CloudControlClient LogIn(StatusUpdate statusUpdateHandler, Uri server, string userName, string password)
        {
            log.InfoFormat("Logging in user {0} to URL {1}...", userName, server);
            var cloudControlClient = new CloudControlClient(server, userName, password);
            try
            {
                cloudControlClient.EndLogin(cloudControlClient.BeginLogin(null, null));
            }
            catch (RestfulException ex)
            {
                var errorMessage = string.Format(CultureInfo.CurrentCulture, Resources.StatusMessageLoginFailed, GetStatusCodeMessage(ex));
                IsError = true;
                ErrorMessage = errorMessage;
                OnStatusUpdate(statusUpdateHandler, errorMessage);
                return null;
            }
            return cloudControlClient;
        }

        /// <summary>
        /// On success SelectedCustomer is replaced by the server's copy, which carries the Id that
        /// UpdateNodes assigns to the node. IsError is not cleared here, so an error set earlier
        /// also makes this return false.
        /// </summary>
        private bool CreateCustomer(StatusUpdate statusUpdateHandler)
        {
            OnStatusUpdate(statusUpdateHandler, string.Format(CultureInfo.CurrentCulture, Resources.StatusMessageCustomerCreation, SelectedCustomer.Name));
            try
            {
                SelectedCustomer = 
                    CloudClient.EndCreateCustomer(CloudClient.BeginCreateCustomer(SelectedCustomer, null, null));
            }
            catch (RestfulException ex)
            {
                IsError = true;
                ErrorMessage = string.Format(CultureInfo.CurrentCulture, 
                                             Resources.StatusMessageCustomerCreationFailed,
                                             SelectedCustomer.Name, GetStatusCodeMessage(ex));
                OnStatusUpdate(statusUpdateHandler, ErrorMessage);
            }
            return !IsError;
        }

        /// <summary>
        /// Shared signature for the create, update and restore node calls, so that
        /// PerformNodeOperation can wrap any of them with the same messages and error handling.
        /// </summary>
        private delegate Node NodeOperationDelegate(Node node);

        /// <summary>
        /// Restore first obtains a new secret key and then updates the node, because a restore
        /// install has IsExistingConfig true. The node's roles and customer are applied to the
        /// model before it is sent. NodeSettings receives the server address, node id and secret
        /// key only after the operation succeeds, and ApplySettings saves them.
        /// </summary>
        private bool UpdateNodes(StatusUpdate statusUpdateHandler)
        {
            log.InfoFormat("Entering UpdateNodes.  IsSyncNode={0}, IsExistingSyncNode={1}, IsStorageNode={2}, IsExistingStorageNode={3}",
                           IsSyncNode, IsExistingSyncNode, IsStorageNode, IsExistingStorageNode);

            if (InstallType == InstallType.Restore)
            {
                var restoredNode = PerformNodeOperation(Node, PerformRestoreNode, statusUpdateHandler, Resources.StatusMessageNodeRestore, Resources.StatusMessageNodeRestoreSuccess, Resources.StatusMessageNodeRestoreFailed);
                if (restoredNode == null)
                {
                    log.Error("Restored node was null");
                    return false;
                }

                // The restore reply holds only the secret key. It is copied both to the model node
                // and to NodeSettings, so the existing-config branch below keeps it.
                Node.SecretKey = restoredNode.SecretKey;
                NodeSettings.SecretKey = Node.SecretKey;
            }
            
            // A node whose customer action is Ignore is sent with no customer. Both Create and
            // Reuse link SelectedCustomer.Id.
            Node.CustomerId = SelectedCustomerAction != ModelObjectAction.Ignore
                                  ? (OverlayId?)SelectedCustomer.Id
                                  : null;
            log.InfoFormat("CustomerId={0}", Node.CustomerId);
            // An unselected role's part is set to null, so the server receives only the roles that
            // are chosen. These parts stay null on the model node afterwards.
            if (IsSyncNode)
            {
                Node.SyncNode.LicenseType = SyncNodeLicenseType.Desktop;
            }
            else
            {
                Node.SyncNode = null;
            }

            if (IsStorageNode)
            {
                Node.StorageNode.PledgedSpace = SelectedStorageQuota;
            }
            else
            {
                Node.StorageNode = null;
            }

            // Clean installs create a node; Migrate and Restore installs, which set
            // IsExistingConfig, update the existing one.
            var operation = IsExistingConfig 
                                ? new NodeOperationDelegate(PerformUpdateNode)
                                : new NodeOperationDelegate(PerformCreateNode);

            var operationMessage = IsExistingConfig 
                                       ? Resources.StatusMessageNodeUpdate
                                       : Resources.StatusMessageNodeCreation;

            var successMessage = IsExistingConfig
                                     ? Resources.StatusMessageNodeUpdateSuccess
                                     : Resources.StatusMessageNodeCreationSuccess;

            var failureMessage = IsExistingConfig
                                     ? Resources.StatusMessageNodeUpdateFailed
                                     : Resources.StatusMessageNodeCreationFailed;

            var result = PerformNodeOperation(Node, operation, statusUpdateHandler, operationMessage, successMessage, failureMessage);
            if (result == null)
            {
                log.Error("Resultant node was null");
                return false;
            }
            
            NodeSettings.Sync.Enabled = IsSyncNode;
            NodeSettings.Contribution.Enabled = IsStorageNode;            
            // An existing node keeps the key already stored locally, which for Restore is the key
            // obtained above. A newly created node takes the key the server issues.
            var secretKey = IsExistingConfig 
                                ? NodeSettings.SecretKey 
                                : result.SecretKey;

            // The model now holds the server's view of the node, including the id that folder
            // creation uses next.
            Node = result;
            NodeSettings.ServerAddress = CloudAddress;
            NodeSettings.NodeId = Node.Id;
            NodeSettings.SecretKey = secretKey;
            return true;
        }

        /// <summary>
        /// Runs RemoveEmptyFolderMappings and the pending cloud deletions first, then makes each
        /// remaining mapping match the cloud. The first REST failure stops the loop and returns
        /// false. Any folder ids assigned before that point are held only in memory, because
        /// ApplySettings skips the following Save on failure.
        /// </summary>
        private bool ApplyCloudFolders(StatusUpdate statusUpdateHandler)
        {
            RemoveEmptyFolderMappings(Resources.CloudFolderNoLocalMapping);

            DeleteRemovedCloudFolders(statusUpdateHandler);

            foreach (SyncFolderMapping fm in NodeSettings.Sync.FolderMappings)
            {
                log.InfoFormat("Apply folder mapping {0}, remote name={1}, local path={2}", fm.RemoteFolderId, fm.RemoteFolderName, fm.LocalPath);
                // A zero id marks a mapping that has no cloud folder yet. The folder is created
                // under this node, and its new id is stored back into the mapping.
                if (fm.RemoteFolderId == 0)
                {
                    log.Info("Creating new folder...");
                    try
                    {
                        var folder = new Folder { Name = fm.RemoteFolderName };
                        var result = CloudClient.EndCreateFolder(CloudClient.BeginCreateFolder(folder, Node.Id, null, null));
                        fm.RemoteFolderId = result.Id;
                        log.InfoFormat("Created folder with ID {0}", result.Id);
                        OnStatusUpdate(statusUpdateHandler, string.Format(
                            CultureInfo.CurrentCulture, 
                            Resources.StatusMessageCloudFolderCreationSuccess,
                            fm.LocalPath, result.Name));
                    }
                    catch (RestfulException ex)
                    {
                        OnStatusUpdate(statusUpdateHandler, string.Format(
                            CultureInfo.CurrentCulture, 
                            Resources.StatusMessageCloudFolderCreationFailed,
                            fm.RemoteFolderName, GetStatusCodeMessage(ex)));
                        return false;                        
                    }
                }
                else
                {
                    // Single throws if the folder list from LogIn has no entry, or more than one
                    // entry, with this id. That exception is not a RestfulException, so it is not
                    // caught below.
                    var ownerNodeId = Folders.Single(folder => folder.Id == fm.RemoteFolderId).OwnerNodeId;
                    log.InfoFormat("Existing folder {0}, owned by {1}: Retrieving the latest info on this folder from cloud control...", fm.RemoteFolderId, ownerNodeId);
                    try
                    {
                        var folder = CloudClient.EndRetrieveFolder(CloudClient.BeginRetrieveFolder(fm.RemoteFolderId, ownerNodeId, null, null));
                        log.InfoFormat("Retrieved folder {0}.  OwnerNodeId = {1}", fm.RemoteFolderId, folder.OwnerNodeId);
                        var folderUpdateRequired = false;
                        // For a folder owned by another node, this node needs a permission grant
                        // that fits the sync direction. For a folder this node owns, only the name
                        // is kept in step with the mapping.
                        if (folder.OwnerNodeId != Node.Id)
                        {
                            log.Info("Folder not owned by this node");
                            var foundPermission = false;
                            if (folder.PermissionsGranted != null)
                            {
                                foreach (var permission in folder.PermissionsGranted)
                                {
                                    if (permission.Node.Id == Node.Id)
                                    {
                                        log.InfoFormat("Found permissions for node {0}.  Operation permission = {1}, desired direction = {2}", Node.Id, permission.Operation, fm.Direction);

                                        // Check for granted permissions on this folder and update if necessary
                                        var permissionOperation = permission.Operation;
                                        // Example: an existing Read grant with BackupOnly
                                        // direction fails the check, so the grant is raised to
                                        // Write and the folder is marked for update.
                                        if (!PermissionsAdequateForDirection(permissionOperation, fm.Direction))
                                        {
                                            permission.Operation = MinRequiredOperation(fm.Direction);
                                            log.InfoFormat("Permissions not adequate.  Permissions update to {0} required", permission.Operation);
                                            folderUpdateRequired = true;
                                        }
                                        else
                                        {
                                            log.Info("Permissions adequate.  No update being done");
                                        }

                                        foundPermission = true;
                                        break;
                                    }
                                }
                            }
                            
                            // With no grant for this node, one is added at the minimum level the
                            // direction needs. The grant list is created first if the folder had
                            // none.
                            if (!foundPermission)
                            {
                                var folderPermission = new FolderPermission
                                    {
                                        FolderId = folder.Id,
                                        Node = Node,
                                        Operation = MinRequiredOperation(fm.Direction)
                                    };

                                log.InfoFormat("No existing permissions.  Adding new permission of {0} for desired sync direction {1}.", folderPermission.Operation, fm.Direction);
                                if (folder.PermissionsGranted == null)
                                {
                                    folder.PermissionsGranted = new List<FolderPermission>();
                                }

                                folder.PermissionsGranted.Add(folderPermission);
                                folderUpdateRequired = true;
                            }
                        }   
                        else
                        {
                            log.Info("Folder owned by this node");

                            // Folder owned by this node; update remote name based on local if necessary
                            if (string.Compare(fm.RemoteFolderName, folder.Name, StringComparison.OrdinalIgnoreCase) != 0)
                            {
                                log.InfoFormat("Remote cloud folder name {0}, local cloud folder name {1} do not match, updating folder...", folder.Name, fm.RemoteFolderName);
                                folder.Name = fm.RemoteFolderName;
                                folderUpdateRequired = true;
                            }
                        }

                        // The update goes to the folder's owner node id, which is another node
                        // when only a permission was changed.
                        if (folderUpdateRequired)
                        {
                            // Send an updated folder to cloud control
                            CloudClient.EndUpdateFolder(CloudClient.BeginUpdateFolder(folder, folder.OwnerNodeId, null, null));
                        }

                        OnStatusUpdate(statusUpdateHandler, string.Format(
                            CultureInfo.CurrentCulture, 
                            Resources.StatusMessageCloudFolderVerifiedSuccess,
                            fm.LocalPath, folder.Name));
                    }
                    catch (RestfulException ex)
                    {
                        OnStatusUpdate(statusUpdateHandler, string.Format(
                            CultureInfo.CurrentCulture, 
                            Resources.StatusMessageCloudFolderVerifiedFailed,
                            GetStatusCodeMessage(ex)));
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false when the restart fails. The reported message then names the service's log
        /// file, which is taken to sit in the same directory as the watchdog log file. For exit
        /// codes 5 and 3 the caller-supplied handler supplies the message instead. If the exit code
        /// can't be read, the general message is kept.
        /// </summary>
        private bool RestartService(StatusUpdate statusUpdateHandler, 
                                    string serviceShortName,
                                    string serviceDisplayName,
                                    string serviceLogFileName,
                                    Func<int, string> serviceExitCodeHandler)
        {
            log.InfoFormat("Restarting service {0}...", serviceShortName);
            OnStatusUpdate(statusUpdateHandler, string.Format(
                CultureInfo.CurrentCulture, 
                Resources.StatusMessageRestartingService,
                serviceDisplayName));
            try
            {
                ServiceController.RestartService(serviceShortName);
                OnStatusUpdate(statusUpdateHandler, string.Format(
                    CultureInfo.CurrentCulture, 
                    Resources.StatusMessageRestartingServiceSuccess,
                    serviceDisplayName));
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex)) throw;

                log.Error(ex);
                var watchdogLogFile = ViewModelUtils.GetLogFilePath();
                var serviceLogFile = FS.Path.Combine(FS.Path.GetDirectoryName(watchdogLogFile), serviceLogFileName);
                string message = string.Format(
                    CultureInfo.CurrentCulture,
                    Resources.StatusMessageRestartingServiceFailed,
                    serviceDisplayName, serviceLogFile, watchdogLogFile, ex.Message);

                log.Info("Service failed to restart, looking up service exit code...");
                try
                {
                    var exitCode = ServiceController.GetServiceExitCode(serviceShortName);
                    log.InfoFormat("Exit code from service: {0}", exitCode);
                    // 5 = access denied, 3 = path not found
                    if (exitCode == 5 || exitCode == 3)
                    {
                        // Only these two codes reach the handler, which is how
                        // GetContribExitCodeErrorMessage can treat any code other than 5 as 3.
                        message = serviceExitCodeHandler.Invoke(exitCode);
                    }
                }
                catch (Exception exitCodeException)
                {
                    if (ExceptionUtil.IsFatal(exitCodeException)) throw;

                    log.Error(exitCodeException);
                }

                OnStatusUpdate(statusUpdateHandler, message);
                
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs from the constructor, so an unrecoverable configuration error surfaces as an
        /// exception from new MachineConfigModel. When the "node" section is missing, a new one is
        /// added in memory and the install type is Clean. When it exists, CloudAddress is replaced
        /// by the saved server address and the install type is Migrate. In either case the original
        /// folder mapping info is saved after the install type is set.
        /// </summary>
        private void DiscoverExistingConfig()
        {
            var configPath = FS.Path.Combine(FS.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                                             "node.config");
            var configFileMap = new ExeConfigurationFileMap { ExeConfigFilename = configPath };
            log.InfoFormat("Looking for existing config at {0}...", configFileMap.ExeConfigFilename);

            try
            {
                Configuration = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
            }
            catch (ConfigurationErrorsException cee)
            {
                // Only this message text is handled; any other configuration error is rethrown.
                // Deleting the file lets the second open start from an empty configuration.
                if (cee.Message.ToLowerInvariant().Contains("root element is missing"))
                {
                    // Delete NodeSettings files to create new settings.
                    FS.File.Delete(configFileMap.ExeConfigFilename);
                    Configuration = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
                }
                else
                {
                    throw;
                }
            }
            
            // The cast gives null both when the section is absent and when it is of a different
            // type, and either case is treated as a new install.
            NodeSettings = Configuration.GetSection("node") as NodeSettings;
            IsExistingConfig = NodeSettings != null;

            if (NodeSettings == null)
            {
                NodeSettings = new NodeSettings { ServerAddress = CloudAddress };
                Configuration.Sections.Add("node", NodeSettings);
                SetInstallType(InstallType.Clean, null);
            }
            else
            {
                // The saved server address takes priority over the URL passed to the constructor.
                CloudAddress = NodeSettings.ServerAddress;
                SetInstallType(InstallType.Migrate, null);
            }

            SaveOriginalFolderMappingInfo();

            MachineType = EnvironmentUtil.GetMachineType();

            log.InfoFormat("Existing config discovery complete.  ExistingConfig={0}, IsExistingSyncNode={1}, IsExistingStorageNode={2}, IsSyncNode={3}, IsStorageNode={4}", IsExistingConfig, IsExistingSyncNode, IsExistingStorageNode, IsSyncNode, IsStorageNode);
            OnModelDiscoveryCompleted();
        }

        /// <summary>
        /// Reads the node whose id is in NodeSettings. Cloud folders are read only if the node
        /// turns out to be an existing sync node, and free space is checked only for an existing
        /// storage node. It is called from LogIn, after customers are loaded, and from
        /// SetInstallType for restores.
        /// </summary>
        private bool DiscoverCloudConfig()
        {
            if (!RetrieveExistingNode(NodeSettings.NodeId))
            {
                return false;
            }

            if (IsExistingSyncNode && !DiscoverCloudFolders())
            {
                return false;
            }

            if (IsExistingStorageNode)
            {
                CheckContributionVolumeFreeSpace();
            }

            return !IsError;
        }

        /// <summary>
        /// Only a RestfulException is caught; it sets IsError and formats failureMessage with the
        /// status text. Nothing here clears IsError, so the result is also false when an earlier
        /// failure left it set, even if this action succeeded.
        /// </summary>
        private bool PerformRetrieval(Action retrievalHandler, string failureMessage)
        {
            try
            {
                retrievalHandler();
            }
            catch (RestfulException ex)
            {
                IsError = true;
                ErrorMessage = string.Format(CultureInfo.CurrentCulture, failureMessage, GetStatusCodeMessage(ex));
            }
            
            return !IsError;
        }

        /// <summary>
        /// The sync service has a single message for both exit codes.
        /// </summary>
        private string GetSyncExitCodeErrorMessage(int exitCode)
        {
            return Resources.StatusMessageRestartingSyncServiceFailedExitCode;
        }

        /// <summary>
        /// Code 5 selects the access-denied message and any other code selects the path-not-found
        /// message. Both name the fragment store path.
        /// </summary>
        private string GetContribExitCodeErrorMessage(int exitCode)
        {
            return exitCode == 5
                       ? string.Format(
                           CultureInfo.CurrentCulture,
                           Resources.StatusMessageRestartingContribServiceFailedAccessDeniedExitCode,
                           NodeSettings.Contribution.FragmentStorePath)
                       : string.Format(
                           CultureInfo.CurrentCulture,
                           Resources.StatusMessageRestartingContribServiceFailedPathNotFoundExitCode,
                           NodeSettings.Contribution.FragmentStorePath);
        }

        /// <summary>
        /// Reports the start message, runs the operation and reports success, with every message
        /// formatted with NodeName. A RestfulException sets the error state, reports the failure
        /// message with the status text and returns null. Other exceptions propagate.
        /// </summary>
        private Node PerformNodeOperation(Node node, NodeOperationDelegate nodeOperationHandler, StatusUpdate statusUpdateHandler,
                                        string startMessage, string successMessage, string failureMessage)
        {
            OnStatusUpdate(statusUpdateHandler, string.Format(CultureInfo.CurrentCulture, startMessage, NodeName));
            Node newNode;
            try
            {
                newNode = nodeOperationHandler(node);
            }
            catch (RestfulException ex)
            {
                IsError = true;
                ErrorMessage = string.Format(CultureInfo.CurrentCulture, failureMessage, NodeName, GetStatusCodeMessage(ex));
                OnStatusUpdate(statusUpdateHandler, ErrorMessage);
                return null;
            }
            
            OnStatusUpdate(statusUpdateHandler, string.Format(CultureInfo.CurrentCulture, successMessage, NodeName));
            return newNode;
        }

        private Node PerformCreateNode(Node nodeToCreate)
        {
            log.InfoFormat("Creating node {0}...", nodeToCreate.Id);
            return CloudClient.EndCreateNode(CloudClient.BeginCreateNode(nodeToCreate, null, null));
        }

        private Node PerformUpdateNode(Node nodeToUpdate)
        {
            log.InfoFormat("Updating node {0}...", nodeToUpdate.Id);
            return CloudClient.EndUpdateNode(CloudClient.BeginUpdateNode(nodeToUpdate, null, null));
        }

        private Node PerformRestoreNode(Node nodeToRestore)
        {
            log.InfoFormat("Restoring node {0}...", nodeToRestore.Id);
            
            var result = CloudClient.EndRestoreNode(CloudClient.BeginRestoreNode(nodeToRestore.Id, null, null));

            // Only the secret key from the restore reply is kept; the caller copies that field
            // alone.
            var node = new Node { SecretKey = result.SecretKey };
            return node;
        }

        /// <summary>
        /// Drops any mapping whose RemoteFolderId matches no folder in the list loaded at login.
        /// Removal is done in a second pass because changing the collection during the foreach
        /// would break the enumeration. It throws through GetCloudFolder if Folders is null.
        /// </summary>
        private void RemoveNonExistantFolderMappings()
        {
            var toRemove = new List<SyncFolderMapping>();
            foreach (SyncFolderMapping fm in NodeSettings.Sync.FolderMappings)
            {
                var folder = GetCloudFolder(fm);
                if (folder == null)
                {
                    toRemove.Add(fm);
                }
            }

            foreach (var fm in toRemove)
            {
                var folderMappings = NodeSettings.Sync.FolderMappings;
                folderMappings.RemoveAt(folderMappings.IndexOf(fm));
            }
        }

        /// <summary>
        /// Only ids found in Folders and owned by this node are deleted; others are logged and
        /// skipped. A failed delete is reported but doesn't stop the loop or fail
        /// ApplyCloudFolders.
        /// </summary>
        private void DeleteRemovedCloudFolders(StatusUpdate statusUpdateHandler)
        {
            foreach (var folderToDeleteId in CloudFoldersToDelete)
            {
                var folderToDelete = Folders.SingleOrDefault(folder => folder.Id == folderToDeleteId);
                if (folderToDelete == null)
                {
                    log.InfoFormat("Skipping deletion of folder {0} because it is unknown.", folderToDeleteId);
                    continue;
                }

                if (folderToDelete.OwnerNodeId != Node.Id)
                {
                    log.InfoFormat("Skipping deletion of folder {0} because it belongs to node {1}.", folderToDelete.Id,
                                   folderToDelete.OwnerNodeId);
                    continue;
                }

                log.InfoFormat("Deleting cloud folder {0}...", folderToDelete.Id);
                try
                {
                    CloudClient.EndDeleteFolder(CloudClient.BeginDeleteFolder(folderToDelete.Id, folderToDelete.OwnerNodeId,
                                                                              null, null));
                    var message = string.Format(CultureInfo.CurrentCulture,
                                                Resources.StatusMessageCloudFolderDeletionSuccess,
                                                folderToDelete.Name);
                    OnStatusUpdate(statusUpdateHandler, message);
                }
                catch (RestfulException ex)
                {
                    var message = string.Format(CultureInfo.CurrentCulture,
                                                Resources.StatusMessageCloudFolderDeletionFailed,
                                                folderToDelete.Name, GetStatusCodeMessage(ex));
                    OnStatusUpdate(statusUpdateHandler, message);
                }
            }
        }

        /// <summary>
        /// On success Node becomes the cloud copy, and both ExistingNodeTypes and NodeTypesDesired
        /// follow which parts the copy has. A missing part is replaced by an empty one so that the
        /// role can still be selected. A null reply without an exception leaves Node unchanged and
        /// only logs. The result is !IsError.
        /// </summary>
        private bool RetrieveExistingNode(OverlayId nodeId)
        {
            Node result = null;

            log.InfoFormat("Retrieving node {0}", nodeId);
            try
            {
                result = CloudClient.EndRetrieveNode(CloudClient.BeginRetrieveNode(nodeId, null, null));
            }
            catch (RestfulException ex)
            {
                IsError = true;
                ErrorMessage = string.Format(CultureInfo.CurrentCulture, Resources.ErrorDiscoverNodeCloudConfig,
                                           GetStatusCodeMessage(ex));
            }

            if (result != null)
            {
                Node = result;
                log.Info("discovered node stored on model");

                if (Node.SyncNode != null)
                {
                    ExistingNodeTypes |= NodeTypes.Sync;
                    NodeTypesDesired |= NodeTypes.Sync;
                }
                else
                {
                    ExistingNodeTypes &= ~NodeTypes.Sync;
                    NodeTypesDesired &= ~NodeTypes.Sync;
                    Node.SyncNode = new SyncNode();
                }

                if (Node.StorageNode != null)
                {
                    ExistingNodeTypes |= NodeTypes.Storage;
                    NodeTypesDesired |= NodeTypes.Storage;
                }
                else
                {
                    ExistingNodeTypes &= ~NodeTypes.Storage;
                    NodeTypesDesired &= ~NodeTypes.Storage;
                    Node.StorageNode = new StorageNode();
                }

                // A node with a customer is linked in Reuse mode. The lookup needs Customers to be
                // loaded, and it yields null when the id is not in that list.
                if (Node.CustomerId == null)
                {
                    SelectedCustomerAction = ModelObjectAction.Ignore;
                    SelectedCustomer = null;
                }
                else
                {
                    SelectedCustomerAction = ModelObjectAction.Reuse;
                    SelectedCustomer = Customers.SingleOrDefault(customer => customer.Id == Node.CustomerId);
                }
            }
            else
            {
                log.Error("discovered node was null");
            }

            log.InfoFormat("Retrieving node complete.  ExistingConfig={0}, IsExistingSyncNode={1}, IsExistingStorageNode={2}, IsSyncNode={3}, IsStorageNode={4}", IsExistingConfig, IsExistingSyncNode, IsExistingStorageNode, IsSyncNode, IsStorageNode);
            return !IsError;
        }

        /// <summary>
        /// Lists the folders this node can reach and matches each one to a local mapping. Matching
        /// tries the remote id first, then a legacy id resolved through
        /// PopulateLegacyFolderMapping, then the exact (case-sensitive) name for mappings that have
        /// neither id. Cloud folders with no match get an empty BackupOnly mapping. The mappings
        /// are then pruned against the login folder list, not against this node's list.
        /// </summary>
        private bool DiscoverCloudFolders()
        {
            log.InfoFormat("Listing cloud folders for sync node {0}", Node.Id);

            IEnumerable<Folder> accessibleFolders = null;
            if (!PerformRetrieval(() =>
            {
                accessibleFolders = CloudClient.EndListFolders(CloudClient.BeginListFolders(Node.Id, null, null));
            }, Resources.ErrorDiscoverCloudFolders))
            {
                return false;
            }

            // Legacy ids are resolved before matching starts. A failed lookup sets IsError, which
            // ends this method with false after the matching still runs.
            var newFolderIds = PopulateLegacyFolderMapping(NodeSettings.Sync.FolderMappings);

            if (accessibleFolders != null)
            {
                foreach (var folder in accessibleFolders)
                {
                    log.InfoFormat("Discovered cloud folder {0}, name={1}", folder.Id, folder.Name);
                    var foundMatch = false;
                    foreach (SyncFolderMapping fm in NodeSettings.Sync.FolderMappings)
                    {
                        if (fm.RemoteFolderId == folder.Id)
                        {
                            log.InfoFormat("Matched local folder by ID.  Name={0}, local path={1}", fm.RemoteFolderName, fm.LocalPath);
                            fm.RemoteFolderName = folder.Name;
                            foundMatch = true;
                            break;
                        }
                        // Example: a mapping with id 0 and legacy id L matches cloud folder 42
                        // only if L was resolved to 42. After the match the mapping takes id 42
                        // and the cloud name, so later passes match it by id.
                        if (fm.RemoteFolderId == 0 && 
                            fm.RemoteFolderLegacyId != default(OverlayId))
                        {
                            ulong newFolderId;
                            if (newFolderIds.TryGetValue(fm.RemoteFolderLegacyId, out newFolderId) &&
                                newFolderId == folder.Id)
                            {
                                log.InfoFormat("Matched local folder by legacy ID.  Name={0}, local path={1}, folder ID={2}, legacy ID={3}", fm.RemoteFolderName, fm.LocalPath, folder.Id, fm.RemoteFolderLegacyId);
                                fm.RemoteFolderName = folder.Name;
                                fm.RemoteFolderId = folder.Id;
                                foundMatch = true;
                                break;
                            }                        
                        }
                        if (fm.RemoteFolderName == folder.Name && 
                            fm.RemoteFolderId == 0)
                        {
                            if (fm.RemoteFolderLegacyId == default(OverlayId))
                            {
                                log.InfoFormat("Matched OverlayId.MinValue local folder by name.  Name={0}, local path={1}, folder ID={2}", fm.RemoteFolderName, fm.LocalPath, folder.Id);
                                fm.RemoteFolderId = folder.Id;
                                foundMatch = true;
                                break;
                            }
                        }
                    }

                    if (!foundMatch)
                    {
                        log.InfoFormat("Cloud folder not matched, making an empty local mapping.");
                        // A BackupOnly mapping with an empty local path keeps the cloud folder
                        // known locally until a local path is chosen.
                        var empty = new SyncFolderMapping
                            {
                                RemoteFolderId = folder.Id,
                                RemoteFolderName = folder.Name,
                                LocalPath = string.Empty,
                                Direction = SyncFolderDirection.BackupOnly
                            };

                        NodeSettings.Sync.FolderMappings.Add(empty);
                    }
                }
            }

            RemoveNonExistantFolderMappings();
            return !IsError;
        }

        /// <summary>
        /// Resolves a new folder id only for mappings that have a legacy id and no current id. Once
        /// one lookup fails, IsError stays set, so PerformRetrieval returns false for every later
        /// lookup and those ids are left out of the map. A legacy id shared by two such mappings
        /// makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<OverlayId, ulong> PopulateLegacyFolderMapping(SyncFolderMappingCollection folderMappings)
        {
            var mapping = new Dictionary<OverlayId, ulong>();
            foreach (SyncFolderMapping fm in folderMappings)
            {
                if (fm.RemoteFolderLegacyId == default(OverlayId))
                    continue;

                if (fm.RemoteFolderId != 0)
                    continue;

                log.InfoFormat("Retrieving folder ID for legacy ID {0}", fm.RemoteFolderLegacyId);
                UInt64 newFolderId = 0;

                if (PerformRetrieval(() =>
                {
                    newFolderId = CloudClient.EndRetrieveLegacyFolder(CloudClient.BeginRetrieveLegacyFolder(fm.RemoteFolderLegacyId, Node.Id, null, null));
                }, Resources.ErrorDiscoverCloudFolders))
                {
                    log.InfoFormat("Folder ID retrieved for legacy ID {0}: {1}", fm.RemoteFolderLegacyId, newFolderId);
                    mapping.Add(fm.RemoteFolderLegacyId, newFolderId);
                }
            }

            return mapping;
        }
    }
}
