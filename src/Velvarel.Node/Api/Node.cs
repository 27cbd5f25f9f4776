/*
 * Represents this machine as a control-service node. It combines local configuration (node id,
 * secret key, server address, bandwidth and per-service sections) with the cloud Node record and
 * its sync and storage sub-records. A node is built from saved credentials, from an Account, or
 * from a NodeData snapshot taken by GetNodeData; each path ends in Initialize, which creates both
 * services. Property setters mark changes. ApplySettings attaches the enabled sub-records, creates
 * the node remotely when it has no id, saves configuration, applies both services, and sends an
 * update when any change flag is set.
 */
namespace Velvarel.Node.Api
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.Net;
    using System.Reflection;
    using System.Security.Authentication;
    using System.Text;

    using Velvarel.Control.Client;
    using Velvarel.Control.Client.Model;
    using Velvarel.Core;
    using Velvarel.Core.Rest;

    using Path = Velvarel.Core.FS.Path;

    using log4net;

    public class Node
    {
        #region Class Variables

        private static readonly ILog Log = LogManager.GetLogger(typeof(Node));

        private readonly CloudControlClient cloudClient;

        private readonly Account account;

        /// <summary>
        /// Configuration whose "node" section is NodeSettings. ApplySettings saves it so edits to
        /// NodeSettings persist.
        /// </summary>
        private Configuration configuration;

        /// <summary>
        /// Tracks changes to the top-level cloud fields only. The services keep their own flags,
        /// and CloudSettingsChanged combines all three.
        /// </summary>
        private bool cloudSettingsChanged;
        #endregion

        #region Constructors

        /// <summary>
        /// Preferable way to instantiate the instance.
        /// </summary>
        public Node()
        {
            SetupConfiguration();

            // Authenticates as the node itself, using the saved node id and secret key as the user
            // name and password.
            cloudClient = Account.GetCloudControlClient(Account.GetCloudAddress(), NodeId.ToString(), SecretKey.ToString());

            if (cloudClient == null)
            {
                throw new CloudConnectionException("Error connecting to control. See the logs.", null);
            }

            Initialize(true);

            // Checked after Initialize. For a node without a saved id, LoadCloudNode made only
            // empty records, and this constructor refuses to continue.
            if (IsNew)
            {
                Log.ErrorFormat("The node configuration was expected but not found.");
                throw new InvalidOperationException("The node configuration was expected but not found.");
            }
        }

        /// <summary>
        /// Every remote call will use the account's client. With saved settings the cloud node is
        /// fetched; otherwise empty records are prepared for a later create.
        /// </summary>
        public Node(Account account)
        {
            this.account = account;

            SetupConfiguration();

            Initialize(true);
        }

        /// <summary>
        /// Only application that are allowed to create an instance the the node are
        /// GoVelvarel, Contribution Service and Sync Service. Otherwise use the default constructor.
        /// </summary>
        /// <param name="nodeData">A reference to an instance of the node and its settings retrieved.</param>
        /// <param name="account">The account instance on which the node is based on.</param>
        public Node(NodeData nodeData, Account account)
        {
            this.account = account;
            configuration = nodeData.Configuration;

            // Reads the section from the handed-over configuration instead of reloading, so the
            // same configuration object and its edits carry over.
            NodeSettings = (NodeSettings)configuration.GetSection("node");

            CloudNode = nodeData.Node;
            CloudStorageNode = nodeData.StorageNode;
            CloudSyncNode = nodeData.SyncNode;

            // This is a temporary solution until CC is in sync with these changes. Once that's resolved we can use the service instances' CloudSettingsChanged to determine of the node settings were changed.
            cloudSettingsChanged = nodeData.CloudNodeChanged;

            // Passing false keeps the cloud records supplied in NodeData instead of fetching them
            // again.
            Initialize(false);

            // Restored after Initialize, because Initialize builds new service objects whose flags
            // start out false.
            ContributionService.CloudSettingsChanged = nodeData.CloudContributionNodeChagned;
            SyncService.CloudSettingsChanged = nodeData.CloudSyncNodeChanged;

            // A brand-new node is named after the machine when it has no name, and it starts with
            // an empty folder list.
            if (IsNew)
            {
                if (Name == null)
                {
                    Name = Environment.MachineName;
                }

                CloudSyncNode.Folders = new List<Folder>();
            }
        }
        #endregion

        #region Static Properties

        public static string UnixControlScriptPath
        {
            get
            {
                // The control script sits one directory above the folder of the running assembly.
                var currentLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                string nixFilesLocation = Path.Combine(currentLocation, "..");

                return Path.Combine(nixFilesLocation, "VelvarelNode.sh");
            }
        }

        /// <summary>
        /// Non-Unix platforms return the logical drives. On Unix the control script runs with the
        /// rootDirectories argument, and its output is split into lines with blank entries dropped.
        /// The output encoding is left at the default, unlike GetRootDirectories.
        /// </summary>
        public static string[] RootDirectories
        {
            get
            {
                if (Environment.OSVersion.Platform != PlatformID.Unix)
                {
                    return Environment.GetLogicalDrives();
                }

                string sc = UnixControlScriptPath;

                var startInfo = new ProcessStartInfo("sh", "\"" + sc + "\" rootDirectories")
                    {
                        UseShellExecute = false, RedirectStandardOutput = true
                        // don't set the encoding until https://bugzilla.xamarin.com/show_bug.cgi?id=4073 is fixed
                    };

                using (var process = Process.Start(startInfo))
                {
                    string values = process.StandardOutput.ReadToEnd();
                    // All output is read before waiting for exit, so a full stdout pipe cannot
                    // stall the script.
                    process.WaitForExit();

                    return values.Split(new[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries); 
                }
            }
        }
        #endregion

        #region Properties
        public NodeSettings NodeSettings { get; private set; }
        public Core.OverlayId? CustomerId
        {
            get
            {
                return CloudNode.CustomerId;
            }

            set
            {
                // Any different value, including null replacing an id, marks the node for a cloud
                // update.
                if (CloudNode.CustomerId != value)
                {
                    cloudSettingsChanged = true;

                    CloudNode.CustomerId = value;
                }
            }
        }

        /// <summary>
        /// Kept only in local settings, and its setter does not mark a cloud change. PerformCreate
        /// sets it from the id the service assigns.
        /// </summary>
        public Core.OverlayId NodeId
        {
            get
            {
                return NodeSettings.NodeId;
            }

            private set
            {
                NodeSettings.NodeId = value;
            }
        }

        public string Name
        {
            get
            {
                return CloudNode.Name;
            }

            set
            {
                if (CloudNode.Name != value)
                {
                    cloudSettingsChanged = true;

                    CloudNode.Name = value;
                }
            }
        }

        public string Location
        {
            get
            {
                return CloudNode.LocationDescription;
            }

            set
            {
                if (CloudNode.LocationDescription != value)
                {
                    cloudSettingsChanged = true;

                    CloudNode.LocationDescription = value;
                }
            }
        }

        public SyncService SyncService { get; private set; }

        public ContributionService ContributionService { get; private set; }

        /// <summary>
        /// Both bandwidth values live only in local NodeSettings. They are persisted by the
        /// configuration save and do not touch the cloud change flag.
        /// </summary>
        public int UploadBandwidthCapacity
        {
            get
            {
                return NodeSettings.UploadBandwidthCapacity;
            }

            set
            {
                NodeSettings.UploadBandwidthCapacity = value;
            }
        }

        public int DownloadBandwidthCapacity
        {
            get
            {
                return NodeSettings.DownloadBandwidthCapacity;
            }

            set
            {
                NodeSettings.DownloadBandwidthCapacity = value;
            }
        }

        public bool IsNew
        {
            // The id stays at OverlayId.MinValue until PerformCreate stores the id assigned by the
            // service.
            get { return NodeId == OverlayId.MinValue; }
        }

        /// <summary>
        /// Only absolute URIs are accepted. The value is written to NodeSettings.ServerAddress and
        /// persisted by the next configuration save.
        /// </summary>
        public Uri CloudAddress
        {
            get { return CloudUri; }
            set
            {
                if (value.IsAbsoluteUri)
                {
                    CloudUri = value;
                }
                else
                {
                    Log.ErrorFormat("Bad cloud URL passed in: {0}", value);
                    throw new ArgumentException("value");
                }
            }
        }

        public ThrottleConstants ThrottleConstants { get; private set; }
        #endregion

        #region Internal Properties
        internal Control.Client.Model.Node CloudNode { get; private set; }

        internal SyncNode CloudSyncNode { get; private set; }

        internal StorageNode CloudStorageNode { get; private set; }
        #endregion

        #region Public methods
        public string VelvarelPlatform
        {
            get
            {
                // The environment variable takes precedence. The NAS names that IsNasDevice checks
                // can come only from it, because the other branches return "windows" or a
                // PlatformID name.
                string nasOsValue = Environment.GetEnvironmentVariable("VELVAREL_PLATFORM");

                if (nasOsValue != null)
                {
                    return nasOsValue;
                }

                if (MonoUtil.OS == OS.MacOSX)
                {
                    return "windows";
                }

                // Environment.OSVersion.Platform will return something other than "windows" if software is compiled in Mono.
                return Environment.OSVersion.Platform.ToString();
            }
        }

        public bool IsNasDevice
        {
            get
            {
                return VelvarelPlatform.Equals("qnap") || VelvarelPlatform.Equals("synology") || VelvarelPlatform.Equals("netgear");
            }
        }


        /// <summary>
        /// Same lookup as RootDirectories, but the script output is decoded as UTF-8.
        /// </summary>
        public static string[] GetRootDirectories()
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                return Environment.GetLogicalDrives();
            }

            string sc = UnixControlScriptPath;

            var startInfo = new ProcessStartInfo("sh", "\"" + sc + "\" rootDirectories")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
                };

            using (var process = Process.Start(startInfo))
            {
                string values = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                return values.Split(new[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries); 
            }
        }

        /// <summary>
        /// Takes the address from the echo result, swaps in the given port, and asks the service to
        /// probe that endpoint. The result is true only for an Open result.
        /// </summary>
        public bool TestPortForwarding(int port)
        {
            // Find the public end point before testing the port accessibility.
            EchoResult echoResult = CloudClient.EndEcho(CloudClient.BeginEcho(null, null));

            IPEndPoint endPoint = echoResult.EndPoint;
            endPoint.Port = port;

            var testResult = CloudClient.EndTestPortForwarding(CloudClient.BeginTestPortForwarding(endPoint, null, null));

            return testResult.TestResult == NodeTestResult.Open;
        }

        public bool ApplySettings()
        {
            // Sub-records are attached only for enabled services, so a disabled service is sent
            // without its record.
            CloudNode.SyncNode = SyncService.Enabled ? CloudSyncNode : null;
            CloudNode.StorageNode = ContributionService.Enabled ? CloudStorageNode : null;

            if (IsNew)
            {
                // Creation happens before the first save, so the new id and secret key are written
                // to configuration.
                PerformCreate();
            }

            configuration.Save(ConfigurationSaveMode.Full);

            var error = false;
            // Both services are applied even when the first reports failure, and the result is
            // false if either did. The second save persists anything changed by the services or
            // the update.
            error |= !SyncService.ApplySettings(this.CloudClient);
            error |= !ContributionService.ApplySettings();

            if (CloudSettingsChanged)
            {
                PerformUpdate();
            }

            configuration.Save(ConfigurationSaveMode.Full);

            return !error;
        }

        /// <summary>
        /// The NodeData constructor consumes this snapshot. It shares the same configuration and
        /// cloud objects and carries all three change flags, so another instance can resume pending
        /// updates.
        /// </summary>
        public NodeData GetNodeData()
        {
            return new NodeData()
                   {
                       Configuration = configuration, 
                       Node = CloudNode, 
                       StorageNode = CloudStorageNode, 
                       SyncNode = CloudSyncNode, 
                       CloudNodeChanged = cloudSettingsChanged, 
                       CloudContributionNodeChagned = ContributionService.CloudSettingsChanged, 
                       CloudSyncNodeChanged = SyncService.CloudSettingsChanged
                   };
        }

        public IEnumerable<Control.Client.Model.Node> GetExistingNodes()
        {
            return CloudClient.EndListNodes(CloudClient.BeginListNodes(null, null));
        }

        /// <summary>
        /// Fetches the current user on each call and stamps the customer with that user's manager
        /// organization id, so the user must have a manager organization.
        /// </summary>
        public Customer CreateCustomer(Customer customer)
        {
            User user = GetCurrentUser();
            customer.ManagerOrganizationId = user.ManagerOrganization.Id;

            return CloudClient.EndCreateCustomer(CloudClient.BeginCreateCustomer(customer, null, null));
        }

        /// <summary>
        /// Retrieves the current user, if the account data is available or
        /// the user was not null when this instance was created.
        /// </summary>
        /// <returns>An instance of the user.</returns>
        public User GetCurrentUser()
        {
            // Without an account, the name comes from the cached user name in node settings.
            string username = account == null ? Account.GetUsername() : account.UserName;

            return CloudClient.EndRetrieveUser(CloudClient.BeginRetrieveUser(username, null, null));
        }

        public IEnumerable<Customer> GetCustomers()
        {
            return CloudClient.EndListCustomers(CloudClient.BeginListCustomers(null, null, false));
        }

        public IEnumerable<Folder> GetFoldersForNode(Core.OverlayId nodeId)
        {
            return CloudClient.EndListFolders(CloudClient.BeginListFolders(nodeId, null, null));
        }
        #endregion

        #region Utility methods

        /// <summary>
        /// The IPC client channel is registered first because the services create remoting proxies.
        /// SyncService must exist before LoadCloudNode, which calls its ReloadFolders.
        /// ContributionService is created after, because its constructor writes volume info into
        /// CloudStorageNode.
        /// </summary>
        void Initialize(bool loadCloudNode)
        {
            IpcHelper.RegisterClientChannel();
            SyncService = new SyncService(this, NodeSettings.Sync);

            if (loadCloudNode)
            {
                LoadCloudNode();
            }

            ContributionService = new ContributionService(this, NodeSettings.Contribution);
        }

        private bool SetupConfiguration()
        {
            // When no node section exists yet, a new one is added that points at the resolved
            // cloud address. ApplySettings saves it later. The return value tells whether a
            // section was created.
            configuration = NodeSettings.Configuration;
            NodeSettings = NodeSettings.Settings;

            if (NodeSettings == null)
            {
                NodeSettings = new NodeSettings { ServerAddress = Account.GetCloudAddress() };
                configuration.Sections.Add("node", NodeSettings);
                return true;
            }


            return false;
        }

        private void PerformCreate()
        {
            // Replaces CloudNode with the copy the service returns and stores its id and secret
            // key locally. This ends IsNew and gives the default constructor its credentials on
            // later runs.
            CloudNode = CloudClient.EndCreateNode(CloudClient.BeginCreateNode(CloudNode, null, null));
            NodeId = CloudNode.Id;
            SecretKey = CloudNode.SecretKey;
        }

        private void PerformUpdate()
        {
            // All three flags are cleared before the remote call, so they are already false when
            // the update throws.
            cloudSettingsChanged = false;

            if (SyncService != null)
            {
                SyncService.CloudSettingsChanged = false;
            }

            if (ContributionService != null)
            {
                ContributionService.CloudSettingsChanged = false;
            }

            CloudClient.EndUpdateNode(CloudClient.BeginUpdateNode(CloudNode, null, null));
        }

        private CloudControlClient CloudClient
        {
            get
            {
                // An account's client takes precedence. The node's own client is set only by the
                // default constructor.
                if (account != null)
                {
                    return account.CloudClient;
                }

                return cloudClient;
            }
        }

        private Uri CloudUri
        {
            get
            {
                return NodeSettings.ServerAddress;
            }

            set
            {
                NodeSettings.ServerAddress = value;
            }
        }

        private OverlayId SecretKey
        {
            get
            {
                return NodeSettings.SecretKey;
            }

            set
            {
                NodeSettings.SecretKey = value;
            }
        }

        private bool CloudSettingsChanged
        {
            get
            {
                // True when the node or either service has a pending change. Both services must
                // already exist.
                return cloudSettingsChanged || SyncService.CloudSettingsChanged || ContributionService.CloudSettingsChanged;
            }
        }

        private void LoadCloudNode()
        {
            // A new node gets empty records and makes no remote call.
            if (IsNew)
            {
                CloudNode = new Control.Client.Model.Node();
                CloudSyncNode = new SyncNode();
                CloudStorageNode = new StorageNode();

                return;
            }

            var client = CloudClient;

            try
            {
                CloudNode = client.EndRetrieveNode(client.BeginRetrieveNode(NodeId, null, null));
            }
            catch (RestfulException ex)
            {
                // A REST error on retrieval becomes an AuthenticationException, with the original
                // as the inner exception.
                throw new AuthenticationException("Could not retrieve the cloud node. Node may be decommissioned.", ex);
            }

            CloudSyncNode = CloudNode.SyncNode;
            CloudStorageNode = CloudNode.StorageNode;

            // Missing sub-records are replaced with empty ones, so both services always have a
            // record to read.
            if (CloudSyncNode == null)
            {
                CloudSyncNode = new SyncNode();
            }

            if (CloudStorageNode == null)
            {
                CloudStorageNode = new StorageNode();
            }

            SyncService.ReloadFolders(client);

            // Unlike Account.Initialize, a failure to fetch throttle constants here propagates to
            // the constructor.
            ThrottleConstants = client.EndRetrieveThrottleConstants(client.BeginRetrieveThrottleConstants(null, null));
        }
        #endregion
    }
}
