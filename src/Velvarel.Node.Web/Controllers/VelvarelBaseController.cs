/*
 * Base controller that keeps shared per-user state in session and prepares each request before an
 * action runs. Each property wraps a session key and returns a default when the key is unset.
 * OnActionExecuting applies any deployment parameter, rebuilds Account from session and calls
 * LoadNode, which restores Node from cached NodeData or creates it. It then redirects to the login
 * or EULA pages when needed. Setup mode is the presence of an "oobe.txt" marker file next to the
 * account configuration; it is created for a new node and deleted by RemoveOobe.
 */
namespace Velvarel.Node.Web.Controllers
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Web.Mvc;

    using Velvarel.Control.Client.Model;
    using Velvarel.Core.FS;
    using Velvarel.Core.Json;
    using Velvarel.Node.Api;
    using Velvarel.Node.Web.Utility;

    using log4net;
    
    using Newtonsoft.Json;

    using Account = Velvarel.Node.Api.Account;
    using Node = Velvarel.Node.Api.Node;

    /// <summary>
    /// Contains common functions used by all controllers.
    /// </summary>
    public class VelvarelBaseController : Controller
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(VelvarelBaseController));

        /// <summary>
        /// Shared by all controller instances and created by the first constructor that finds it
        /// null.
        /// </summary>
        private static JsonSerializer jsonSerializer;

        public VelvarelBaseController()
        {
            if (jsonSerializer == null)
            {
                jsonSerializer = JsonUtil.Create();
            }
        }

        /// <summary>
        /// Gets a value indicating whether contribution requires storage locations.
        /// </summary>
        public bool IsContributionFolderRequired
        {
            // Reads as false while the key is unset. A value stored under this key must be a boxed
            // bool, or the unboxing cast throws.
            get { return (bool)(Session["IsContributionFolderRequired"] ?? false); }
            set { Session["IsContributionFolderRequired"] = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the committed storage quota has been set for contribution.
        /// </summary>
        public bool IsContributionPledgeRequired
        {
            get { return (bool)(Session["IsContributionPledgeRequired"] ?? false); }
            set { Session["IsContributionPledgeRequired"] = value; }
        }

        /// <summary>
        /// Gets the type of device the node is running on, if available.
        /// </summary>
        public string SavedDeviceType
        {
            // An empty string means the device type has not been captured yet in this session.
            get { return (string)(Session["SavedDeviceType"] ?? string.Empty); }
            set { Session["SavedDeviceType"] = value; }
        }

        /// <summary>
        /// Gets a value indicating whether to IsRestrictedAccount.
        /// </summary>
        public bool IsRestrictedAccount
        {
            get { return (bool)(Session["IsRestrictedAccount"] ?? false); }
            set { Session["IsRestrictedAccount"] = value; }
        }

        /// <summary>
        /// Gets the DatasetSizeFreeQuota.
        /// </summary>
        public long DatasetSizeFreeQuota
        {
            get { return (long)(Session["DatasetSizeFreeQuota"] ?? 0L); }
            set { Session["DatasetSizeFreeQuota"] = value; }
        }

        /// <summary>
        /// Gets the RateOfChange.
        /// </summary>
        public double RateOfChange
        {
            get { return (double)(Session["RateOfChange"] ?? 0d); }
            set { Session["RateOfChange"] = value; }
        }

        /// <summary>
        /// Gets the DatasetTotalSize.
        /// </summary>
        public double DatasetTotalSize
        {
            get { return (double)(Session["DatasetTotalSize"] ?? 0d); }
            set { Session["DatasetTotalSize"] = value; }
        }

        public int PledgeTickInterval
        {
            // Defaults to 5 when the key is unset.
            get { return (int)(Session["PledgeTickInterval"] ?? 5); } 
            set { Session["PledgeTickInterval"] = value; }
        }

        public ThrottleConstants ThrottleConstants
        {
            // Unlike the properties above, this supplies no default; it returns whatever is stored
            // under the key.
            get { return (ThrottleConstants)Session["ThrottleConstants"]; }
            set { Session["ThrottleConstants"] = value; }
        }

        protected static ILog Log
        {
            get { return log; }
        }

        protected JsonSerializer JsonSerializer
        {
            get { return jsonSerializer; }
        }

        /// <summary>
        /// Gets the current node.
        /// </summary>
        public Node Node { get; private set; }

        public Account Account { get; protected set; }

        protected Uri CloudAddress
        {
            get
            {
                // A session value takes precedence over the account's address. It must be an
                // absolute URI, or the Uri constructor throws.
                var str = (string)Session["CloudAddress"];
                if (!string.IsNullOrEmpty(str))
                {
                    return new Uri(str, UriKind.Absolute);
                }

                return Account.GetCloudAddress();
            }

            private set
            {
                // Stored as a string; a null value throws at ToString.
                Session["CloudAddress"] = value.ToString();
            }
        }

        protected string ErrorMessage
        {
            get { return (string)(Session["ErrorMessage"] ?? string.Empty); }
            set { Session["ErrorMessage"] = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating the login status of the user.
        /// </summary>
        protected bool IsLoggedIn
        {
            get { return (bool)(Session["LoggedIn"] ?? false); }
            set { Session["LoggedIn"] = value; }
        }

        protected int CompletedStep
        {
            // Defaults to 0 before any setup step is completed.
            get { return Session["CompletedStep"] == null ? 0 : (int)Session["CompletedStep"]; }
            set { Session["CompletedStep"] = value; }
        }

        public void CompleteStep(int step)
        {
            // Only ever raises the step; for example, with 4 recorded, CompleteStep(3) leaves 4.
            if (CompletedStep < step)
            {
                CompletedStep = step;
            }
        }

        /// <summary>
        /// Places the out-of-box experience semaphore on the file system.
        /// </summary>
        public void SetOobe()
        {
            var path = new Velvarel.Core.FS.FileInfo(Account.GetConfigPath()).DirectoryName;
            var oobeFileName = "oobe.txt";
            var oobeFilePath = Velvarel.Core.FS.Path.Combine(path, oobeFileName);
            // Creates or empties the file. Its contents are irrelevant because IsOobe checks only
            // whether it exists.
            var sw = new StreamWriter(oobeFilePath);
            sw.Close();
        }

        /// <summary>
        /// Removes the out-of-box experience semaphore from the file system.
        /// </summary>
        public void RemoveOobe()
        {
            var path = new Velvarel.Core.FS.FileInfo(Account.GetConfigPath()).DirectoryName;
            var oobeFileName = "oobe.txt";
            var oobeFilePath = Velvarel.Core.FS.Path.Combine(path, oobeFileName);
            if (this.IsOobe())
            {
                System.IO.File.Delete(oobeFilePath);
            }
        }

        public bool IsOobe()
        {
            var path = new Velvarel.Core.FS.FileInfo(Account.GetConfigPath()).DirectoryName;
            var oobeFileName = "oobe.txt";
            var oobeFilePath = Velvarel.Core.FS.Path.Combine(path, oobeFileName);
            var file = new System.IO.FileInfo(oobeFilePath);

            return file.Exists;
        }

        internal void LoadNode()
        {
            // The first load creates the node from the account and caches its data; later requests
            // rebuild Node from that cache until ApplySettings clears it.
            if (Session["NodeData"] == null)
            {
                Node = new Node(this.Account);
                Session["NodeData"] = this.Node.GetNodeData();
            }
            else
            {
                Node = new Node((NodeData)Session["NodeData"], this.Account);
            }

            // For a new node, the marker is placed and the session's cloud address is pushed to
            // the node. For an existing node, the node's address is copied into the session.
            if (Node.IsNew)
            {
                this.SetOobe();
                Node.CloudAddress = this.CloudAddress;
            }
            else
            {
                this.CloudAddress = Node.CloudAddress;
            }

            PortMappingHelper.Instance.InitializePortMapper();
        }

        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // Lowercased so the prefix checks below ignore case.
            var path = filterContext.HttpContext.Request.Path.ToLower();

            if (!string.IsNullOrEmpty(this.Request.Params["deployment"]))
            {
                // Runs before Account is built, so a new deployment address is already in session
                // when CloudAddress is read.
                this.SetDeployment(this.Request.Params["deployment"]);
            }

            if (IsLoggedIn)
            {
                if (Session["AccountData"] == null)
                {
                    IsLoggedIn = false;
                    filterContext.Result = new RedirectResult("/Home/Login");
                }
                else
                {
                    Account = new Account(CloudAddress, (AccountData)Session["AccountData"]);
                }

                try
                {
                    LoadNode();
                }
                catch (Exception ex)
                {
                    // The message is kept in session for the login page. Returning here skips the
                    // login and EULA checks below.
                    Log.Error("Exception trying to load node", ex);

                    ErrorMessage = ex.Message;

                    if (!path.StartsWith("/home/login"))
                    {
                        filterContext.Result = new RedirectResult("/Home/Login?failed=true");
                    }

                    return;
                }
            }

            // Every path except the login page needs a login. Logged-in users with a pending EULA
            // are sent to the EULA page unless they are already on a EULA page.
            if (!path.StartsWith("/home/login"))
            {
                if (IsLoggedIn == false)
                {
                    filterContext.Result = new RedirectResult("/Home/Login");
                }
                else if (!path.StartsWith("/home/eula")
                    && !path.StartsWith("/home/euladeclined")
                    && Session["NeedsToAcceptEula"] != null
                    && (bool)Session["NeedsToAcceptEula"])
                {
                    filterContext.Result = new RedirectResult("/Home/Eula");
                }
            }
        }

        /// <summary>
        /// Saves the deployment flag.
        /// </summary>
        /// <param name="deployment">The name of the deployment.</param>
        protected void SetDeployment(string deployment)
        {
            // Only letters, digits and hyphens are accepted; anything else is ignored without
            // changing anything.
            if (string.IsNullOrEmpty(deployment) || !System.Text.RegularExpressions.Regex.IsMatch(deployment, "^[A-Za-z0-9-]+$"))
            {
                return;
            }

            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                var path = Velvarel.Core.FS.Path.Combine(Environment.CurrentDirectory, "velvarel.conf");
                var contents = System.IO.File.ReadAllText(path);

                // ".*" stops at a line break, so only the rest of each DEPLOYMENT= line is
                // replaced; for example, "DEPLOYMENT=old" with "eu-1" becomes "DEPLOYMENT=eu-1".
                contents = System.Text.RegularExpressions.Regex.Replace(contents, "DEPLOYMENT=.*", "DEPLOYMENT=" + deployment);

                System.IO.File.WriteAllText(path, contents);
            }

            // The deployment name becomes the first host label of the cloud address.
            CloudAddress = new Uri(string.Format("https://{0}.storage-cloud.example", deployment), UriKind.Absolute);
        }

        protected bool ApplySettings()
        {
            var applied = this.Node.ApplySettings();

            if (applied)
            {
                // Clearing the cache makes the next request's LoadNode build a fresh Node from the
                // account.
                this.Session["NodeData"] = null;
            }

            return applied;
        }

        protected void ValidateContributionSettings()
        {
            // Save catches these exceptions and turns them into JSON error messages.
            if (Node.ContributionService.Enabled)
            {
                if (string.IsNullOrEmpty(Node.ContributionService.FragmentStorePath))
                {
                    throw new Exception(Web.Resources._.ExceptionMessage_EmptyFragmentStorePath);
                }

                if (Node.ContributionService.ContributionQuota == 0)
                {
                    throw new Exception(Web.Resources._.ExceptionMessage_ContributionPledgeIsZero);
                }
            }
        }
    }
}
