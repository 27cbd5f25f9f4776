/*
 * Serves the node's configuration pages and the JSON endpoints behind them. Each page action fills
 * a view model from session-cached values and the current Node. Each Post action writes the
 * submitted model into the node, refreshes the cached node data in session and returns JSON naming
 * the next URL. While the setup marker exists (IsOobe), posts raise the completed-step counter and
 * chain General, Environment, Folders or ContributionSettings, then NetworkSettings, where
 * settings are applied and the marker removed. Outside setup, posts finish in Save, which
 * validates, applies and restarts or stops the sync and contribution services according to the
 * role passed in.
 */
namespace Velvarel.Node.Web.Controllers
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.AccessControl;
    using System.Web.Mvc;

    using Velvarel.Control.Client.Model;
    using Velvarel.Core.FS;
    using Velvarel.Core.Http;
    using Velvarel.Core.Rest;
    using Velvarel.Node.Api;
    using static Velvarel.Node.Api.Service;
    using MachineConfigModel = Velvarel.Node.Web.Models.MachineConfigModel;
    using Node = Velvarel.Node.Api.Node;
    using Velvarel.Node.Application;
    using Velvarel.Node.Configuration;
    using Velvarel.Node.Web.Models;
    using Velvarel.Node.Web.Resources;
    using Velvarel.Node.Web.Utility;
    using System.Net.Sockets;

    using log4net;

    /// <summary>
    /// Relies on the base controller's OnActionExecuting to build Node and Account for logged-in
    /// sessions and to redirect other requests to the login page before these actions run.
    /// </summary>
    public class ConfigurationController : VelvarelBaseController
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ConfigurationController));

        public ActionResult Index()
        {
            // General is the first page of the settings flow, so the bare controller URL lands
            // there.
            return Redirect("/Configuration/General");
        }

        public ActionResult General()
        {
            var model = new GeneralModel
            {
                IsRestrictedAccount = this.IsRestrictedAccount,
                DatasetSizeFreeQuota = this.DatasetSizeFreeQuota,
                ThrottleConstants = this.ThrottleConstants,
                DatasetTotalSize = this.DatasetTotalSize,
                RateOfChange = this.RateOfChange,
                ContributionMessage = _.GeneralPageContributionMessage,
                IsContributionFolderRequired = this.IsContributionFolderRequired,
                IsContributionPledgeRequired = this.IsContributionPledgeRequired
            };

            // Runs after the session-derived fields are set in the initializer; the current
            // completed step and setup state are passed along with the node.
            model.LoadFromNode(this.Node, this.CompletedStep, this.IsOobe());
            // A null fragment store path is turned into an empty string, so the view never
            // receives null here.
            model.FragmentStorePath = string.IsNullOrEmpty(this.Node.ContributionService.FragmentStorePath) ? string.Empty : this.Node.ContributionService.FragmentStorePath;

            // SavedDeviceType reads as empty while its session key is unset, so outside setup the
            // device type is recorded only on the first visit in a session and reused afterwards.
            if (this.IsOobe() == false && this.SavedDeviceType == string.Empty)
            {
                //// This is the way we capture the initial state of the device type for later comparisons (e.g. unclaimed device checks).
                this.SavedDeviceType = model.DeviceType.ToString();
                model.SavedDeviceType = this.SavedDeviceType;
            }
            else
            {
                model.SavedDeviceType = this.SavedDeviceType;
            }

            var user = Node.GetCurrentUser();
            if (user.ManagerOrganization.Type == OrganizationType.Partner)
            {
                //// Partners cannot manage customers so the customer selection drop down should not appear under their account.
                model.ShowCustomerDropDown = false;
            }
            else
            {
                model.ShowCustomerDropDown = true;
                // The customer list is fetched only in this branch, so partner accounts never
                // trigger the call.
                model.CustomerList = Node.GetCustomers();
            }

            // CreatePortMapping attempts a mapping only while this flag is true and then clears
            // it, so each visit to this page allows one fresh attempt. The flag lives on the
            // shared helper instance, not in session.
            PortMappingHelper.Instance.PortConfigurationRequired = true;

            ViewData.Model = model;

            return View();
        }

        public JsonResult PostGeneral(GeneralModel general)
        {
            // Runs before SaveToNode, so any customer change is already in place when the model is
            // written to the node.
            general.CreateOrSetCustomerIfNeeded(this.Node);

            general.SaveToNode(this.Node);
            // LoadNode rebuilds Node from this session entry on the next request, so it must be
            // refreshed after every save or the next page would show stale values.
            this.Session["NodeData"] = this.Node.GetNodeData();

            // These session flags drive the redirects below and in the later contribution and
            // network posts.
            this.IsContributionFolderRequired = general.IsContributionFolderRequired;
            this.IsContributionPledgeRequired = general.IsContributionPledgeRequired;

            // During setup this post always goes on to Environment and never calls Save; settings
            // are applied only at the end of the NetworkSettings post.
            if (this.IsOobe())
            {
                this.CompleteStep(1);
                return this.Json(new { url = "/Configuration/Environment" });
            }

            // The folder check comes before the pledge check, so a user who needs both is sent to
            // ContributionSettings first, and that post forwards to NetworkSettings while the
            // pledge is still required.
            if (this.IsContributionFolderRequired && string.IsNullOrEmpty(this.Node.ContributionService.FragmentStorePath))
            {
                return this.Json(new { url = "/Configuration/ContributionSettings", status = this.Response.StatusCode });
            }

            if (this.IsContributionPledgeRequired)
            {
                return this.Json(new { url = "/Configuration/NetworkSettings", status = this.Response.StatusCode });
            }

            // The Standard role restarts every enabled service.
            return this.Save(NodeRole.Standard);
        }

        public ActionResult Environment()
        {
            var model = new EnvironmentModel
            {
                DatasetSizeFreeQuota = this.DatasetSizeFreeQuota,
                ThrottleConstants = this.ThrottleConstants,
                DatasetTotalSize = this.DatasetTotalSize,
                RateOfChange = this.RateOfChange
            };

            model.LoadFromNode(this.Node, this.CompletedStep, this.IsOobe());

            ViewData.Model = model;

            return View();
        }

        public JsonResult PostEnvironment(EnvironmentModel nodeProperties)
        {
            bool updateMaximumEnvironmentContributionAmount = false;
            nodeProperties.SaveToNode(this.Node);
            this.Session["NodeData"] = this.Node.GetNodeData();

            // In setup, nodes with sync enabled go to Folders (step 2). Otherwise Folders is
            // skipped by marking step 3 complete and going straight to the contribution page.
            if (this.IsOobe())
            {
                if (this.Node.SyncService.Enabled)
                {
                    this.CompleteStep(2);
                    return this.Json(new { url = "/Configuration/Folders" });
                }

                this.CompleteStep(3);
                return this.Json(new { url = "/Configuration/ContributionSettings" });
            }

            // Outside setup, the maximum contribution is recomputed from the machine's resources
            // before saving.
            if (this.Node.ContributionService.Enabled)
            {
                var resourceConstraintAnalyzer = new ResourceConstraintAnalyzerService();
                var analysisModel = new MachineConfigModel(this.Node) { DatasetSizeFreeQuota = DatasetSizeFreeQuota, ThrottleConstants = this.ThrottleConstants };
                resourceConstraintAnalyzer.AnalyzeConstraints((IMachineConfigModel)analysisModel);

                // Bytes are divided by 2^30 to get GiB, rounded to two places, then truncated by
                // the long cast. For example, 5,905,580,032 bytes gives 5.5, which becomes 5.
                // Anything under 1 GiB becomes 0.
                nodeProperties.MaximumContributionAmount = (long)Math.Round(resourceConstraintAnalyzer.ContributionMaxBytes / 1073741824d, 2);
                nodeProperties.SeedingTimeSeconds = (int)Math.Round(resourceConstraintAnalyzer.SeedingTimeMax.TotalSeconds);

                // A computed maximum of 0 zeroes the quota. Save then rejects it through
                // ValidateContributionSettings, because contribution is enabled with a zero quota,
                // and returns an error message instead of saving.
                updateMaximumEnvironmentContributionAmount = nodeProperties.MaximumContributionAmount != 0;
                if (!updateMaximumEnvironmentContributionAmount)
                {
                    this.Node.ContributionService.ContributionQuota = 0;
                }
            }

            return Save(NodeRole.Standard);
        }

        public ActionResult Folders()
        {
            var model = new SyncViewModel
            {
                DatasetSizeFreeQuota = this.DatasetSizeFreeQuota,
                ThrottleConstants = this.ThrottleConstants,
                DatasetTotalSize = this.DatasetTotalSize,
                RateOfChange = this.RateOfChange
            };

            model.LoadFromNode(this.Node, this.CompletedStep, this.IsOobe());

            ViewData.Model = model;

            return View();
        }

        [HttpPost]
        public JsonResult PostFolders(SyncViewModel pageModel)
        {
            // Checks the submitted folders, not the node's current mappings, against the current
            // fragment store path. A rejected submission returns before SaveToNode, so the node is
            // left unchanged.
            var validationMessage = ValidateBestPractices(GetSyncPaths(pageModel.Folders), this.Node.ContributionService.FragmentStorePath);
            if (validationMessage != null)
            {
                return validationMessage;
            }
    
            pageModel.SaveToNode(this.Node);
            this.Session["NodeData"] = this.Node.GetNodeData();

            if (this.IsOobe())
            {
                // In setup, the contribution page is shown only when contribution is enabled;
                // otherwise step 4 is marked and the flow moves on to network settings.
                if (this.Node.ContributionService.Enabled)
                {
                    this.CompleteStep(3);
                    return this.Json(new { url = "/Configuration/ContributionSettings" });
                }

                this.CompleteStep(4);
                return this.Json(new { url = "/Configuration/NetworkSettings" });
            }

            // The SyncOnly role restarts only the sync service.
            return this.Save(NodeRole.SyncOnly);
        }

        public ActionResult FooterStats()
        {
            return View();
        }

        [NoCache]
        public JsonResult Directories()
        {
            var directoryList = new ArrayList();
            // An empty or missing path lists the node's root directories. Otherwise only the
            // immediate subdirectories of the given path are listed.
            var reqPath = Request.Params["path"];
            string[] dirNames;

            if (string.IsNullOrEmpty(reqPath))
            {
                dirNames = Node.GetRootDirectories();
            }
            else
            {
                dirNames = Velvarel.Core.FS.Directory.GetDirectories(reqPath, "*", SearchOption.TopDirectoryOnly);
            }

            if (log.IsDebugEnabled)
                log.Debug("About to start looping through directories.");

            foreach (var dirPath in dirNames)
            {
                if (log.IsDebugEnabled)
                    log.DebugFormat("Directory: {0}", dirPath);

                // Any entry that throws one of the caught exceptions is left out, so one
                // unreadable directory does not fail the whole listing.
                try
                {
                    // When the last path segment is empty, the full path is used as the title.
                    var title = Velvarel.Core.FS.Path.GetFileName(dirPath) == string.Empty
                                    ? dirPath
                                    : Velvarel.Core.FS.Path.GetFileName(dirPath);

                    if (log.IsDebugEnabled)
                        log.DebugFormat("Title: {0}.", title);

                    if (IsDirectoryTitleAllowed(title))
                    {
                        if (log.IsDebugEnabled)
                            log.DebugFormat("Title ({0}) is NOT named {1}.", title, ".velvarel");

                        // The folder flag tells the client whether this entry has subdirectories.
                        // Enumerating an unreadable directory throws here, and that entry is
                        // skipped.
                        var dirHasFolder = Velvarel.Core.FS.Directory.GetDirectories(dirPath, "*", SearchOption.TopDirectoryOnly).Length > 0;

                        directoryList.Add(new { title, folder = dirHasFolder, key = dirPath, isFolder = true });
                    }
                }
                catch (UnauthorizedAccessException)
                { }
                catch (IOException)
                { }
                catch (ArgumentNullException)
                { }
                catch (ArgumentException)
                { }
            }

            // MVC refuses JSON responses to GET requests unless AllowGet is given.
            return Json(directoryList, JsonRequestBehavior.AllowGet);
        }

        public ActionResult CreateDirectory()
        {
            // The path is built from two request parameters.
            var directoryPath = Velvarel.Core.FS.Path.Combine(Request.Params["directory"], Request.Params["directory_name"]);

            // Nothing is created if a file or directory already exists at the path. The path is
            // returned in both cases, with success false when it already existed.
            if (!FolderItemExists(directoryPath))
            {
                Velvarel.Core.FS.Directory.CreateDirectory(directoryPath);
                return Json(new {success = true, path = directoryPath});
            }

            return Json(new {success = false, path = directoryPath});
        }

        public ActionResult ContributionSettings()
        {
            var viewModel = new ContributionViewModel
                                {
                                    DatasetSizeFreeQuota = DatasetSizeFreeQuota,
                                    ThrottleConstants = ThrottleConstants,
                                    DatasetTotalSize = DatasetTotalSize,
                                    RateOfChange = RateOfChange,
                                    IsContributionFolderRequired = IsContributionFolderRequired,
                                    IsContributionPledgeRequired = IsContributionPledgeRequired
                                };

            viewModel.LoadFromNode(Node, CompletedStep, IsOobe());

            this.ViewData.Model = viewModel;

            return this.View();
        }

        public JsonResult PostContributionSettings(ContributionViewModel contribution)
        {
            // Checks the node's current sync mappings against the submitted contribution path.
            var validationMessage = ValidateBestPractices(this.GetSyncPaths(this.Node.SyncService.FolderMappings), contribution.ContributionPath);
            if (validationMessage != null)
            {
                return validationMessage;
            }

            contribution.SaveToNode(this.Node);

            // The path is read from node settings after SaveToNode has run. The arrivals subfolder
            // is created only if nothing already exists at that path.
            var arrivalsPath = Velvarel.Core.FS.Path.Combine(Node.NodeSettings.Contribution.FragmentStorePath, "arrivals");
            if (!FolderItemExists(arrivalsPath))
            {
                Velvarel.Core.FS.Directory.CreateDirectory(arrivalsPath);
            }

            // Setting a storage location clears the folder requirement that PostGeneral may have
            // set.
            IsContributionFolderRequired = false;
            this.Session["NodeData"] = this.Node.GetNodeData();

            if (IsOobe())
            {
                CompleteStep(4);
                return Json(new { url = "/Configuration/NetworkSettings" });
            }

            if (IsContributionPledgeRequired)
            {
                return Json(new { url = "/Configuration/NetworkSettings", status = Response.StatusCode });
            }

            // The ContributeOnly role restarts only the contribution service.
            return Save(NodeRole.ContributeOnly);
        }

        public ActionResult NetworkSettings()
        {
            var viewModel = new BandwidthViewModel {
                DatasetSizeFreeQuota = DatasetSizeFreeQuota,
                ThrottleConstants = ThrottleConstants,
                DatasetTotalSize = DatasetTotalSize,
                RateOfChange = RateOfChange,
                IsContributionPledgeRequired = IsContributionPledgeRequired,
                PledgeTickInterval = PledgeTickInterval
            };

            viewModel.LoadFromNode(Node, "bandwidth", CompletedStep, IsOobe());

            this.ViewData.Model = viewModel;

            return this.View();
        }

        public ActionResult PostNetworkSettings(BandwidthViewModel networkModel)
        {
            var validationMessage = ValidateBestPractices(this.GetSyncPaths(this.Node.SyncService.FolderMappings), this.Node.ContributionService.FragmentStorePath);
            if (validationMessage != null)
            {
                return validationMessage;
            }

            networkModel.SaveToNode(this.Node);

            // The committed quota is converted from GiB to bytes. It is set before Save, whose
            // validation rejects a zero quota when contribution is enabled.
            this.Node.ContributionService.ContributionQuota = networkModel.CommittedStorageQuota * Constants.BytesPerGiB;
            IsContributionPledgeRequired = false;

            this.Session["NodeData"] = this.Node.GetNodeData();

            // Setup ends here. Settings are applied directly rather than through Save, so
            // ValidateContributionSettings is not run, and both services are restarted whatever
            // their role. If anything throws, the marker file is not removed and the node stays in
            // setup.
            if (this.IsOobe())
            {
                log.Debug("OOBE applying settings");
                try
                {
                    if (!this.ApplySettings())
                    {
                        throw new Exception(_.UnableToApplySettings);
                    }

                    this.Node.ContributionService.Restart();
                    this.Node.SyncService.Restart();
                    this.CompleteStep(5);
                    this.RemoveOobe();
                    log.Debug("OOBE done, redirecting to home");
                    // TempData survives only the redirect to the next request, so Home can see the
                    // success flag once.
                    TempData["SuccessfullyConfigured"] = true;
                    return Json(new { url = "/Home" });
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("{0}: {1}", Web.Resources._.UnableToApplyChanges, System.Environment.NewLine + ex);
                    return Json(new { message = string.Format("{0}: {1}", Web.Resources._.UnableToApplyChanges, ex.Message) });
                }
            }

            return Save(NodeRole.Standard);
        }

        [NoCache]
        public JsonResult ExcessStorage(string contribPath)
        {
            // Reports the excess storage for the given path divided by bytes per GiB.
            return Json(MasterViewModel.GetExcessStorage(contribPath) / Constants.BytesPerGiB);
        }

        [NoCache]
        public JsonResult TestPort(int portNumber)
        {
            // The port is opened before the temporary host starts, so the forwarding test can
            // reach it.
            Node.ContributionService.AdjustFirewall(FirewallAction.Allow, TransportType.Tcp, (ushort)portNumber);

            // A throwaway stats endpoint listens on the port only while the test runs. The ushort
            // casts keep only the low 16 bits of portNumber.
            RestfulServiceHost portTestHost = new RestfulServiceHost(portNumber);
            SimpleStatisticsService endpoint = new SimpleStatisticsService(portTestHost);
            try
            {
                portTestHost.Register("Stats", endpoint);
                portTestHost.Start();
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Unable to start fake stats service on port {0}: {1}", portNumber, System.Environment.NewLine + ex);
                // If the host fails to start, the firewall is closed again and the host reference
                // is cleared, so the cleanup below is skipped. The forwarding test still runs.
                portTestHost = null;
                Node.ContributionService.AdjustFirewall(FirewallAction.Deny, TransportType.Tcp, (ushort)portNumber);
            }

            var success = Node.TestPortForwarding(portNumber);

            if (portTestHost != null)
            {
                portTestHost.Stop();
                Node.ContributionService.AdjustFirewall(FirewallAction.Deny, TransportType.Tcp, (ushort)portNumber);
            }

            return Json(success);
        }

        [NoCache]
        public JsonResult CreatePortMapping()
        {
            // Outcomes: contribution disabled gives ContributionNotEnabled; a successful mapping
            // with an external device gives Success; a successful mapping without one gives
            // Internal; anything else gives Error.
            var result = (int)PortConfigurationResponse.ContributionNotEnabled;
            if (Node.ContributionService.Enabled)
            {
                if (PortMappingHelper.Instance.PortConfigurationRequired)
                {
                    var port = (ushort)Node.ContributionService.Port;
                    // The mapper may change the port through the ref argument, and the resulting
                    // port is written back to the contribution service.
                    PortMappingHelper.Instance.TryEnablePortMapping(ref port);
                    Node.ContributionService.Port = port;
                    // Cleared after one attempt, so repeated calls only report the stored outcome
                    // until General sets the flag again.
                    PortMappingHelper.Instance.PortConfigurationRequired = false;
                }

                if (PortMappingHelper.Instance.PortConfigurationSuccess && PortMappingHelper.Instance.ExternalDeviceFound)
                {
                    result = (int)PortConfigurationResponse.Success;
                }
                else if (PortMappingHelper.Instance.PortConfigurationSuccess)
                {
                    result = (int)PortConfigurationResponse.Internal;
                }
                else
                {
                    result = (int)PortConfigurationResponse.Error; 
                }
            }

            return Json(result);
        }

        [NoCache]
        public JsonResult Save(NodeRole nodeRole)
        {
            try
            {
                // Order matters: validation throws on an empty fragment path or a zero quota
                // before anything is applied. ApplySettings clears the cached node data only when
                // it succeeds.
                ValidateContributionSettings();
                var applied = ApplySettings();
                if (applied)
                {
                    // Role table: Standard restarts both enabled services, SyncOnly only sync, and
                    // ContributeOnly only contribution.
                    if (this.Node.SyncService.Enabled)
                    {
                        if (nodeRole == NodeRole.Standard || nodeRole == NodeRole.SyncOnly)
                        {
                            this.Node.SyncService.Restart();
                        }
                    }

                    if (this.Node.ContributionService.Enabled)
                    {
                        if (nodeRole == NodeRole.Standard || nodeRole == NodeRole.ContributeOnly)
                        {
                            this.Node.ContributionService.Restart();
                        }
                    }

                    // Disabled services are stopped regardless of role.
                    if (!Node.SyncService.Enabled)
                    {
                        Node.SyncService.Stop();
                    }

                    if (!Node.ContributionService.Enabled)
                    {
                        Node.ContributionService.Stop();
                    }

                    return this.Json(new { url = "/", success = _.SuccessfullySaved, status = Response.StatusCode });
                }
                else
                {
                    throw new Exception(_.UnableToApplySettings);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("{0}: {1}", Web.Resources._.UnableToApplyChanges, System.Environment.NewLine + ex);
                return Json(new { message = string.Format("{0}: {1}", Web.Resources._.UnableToApplyChanges, ex.Message) });
            }
        }

        private static bool FolderItemExists(string path)
        {
            // True when either a directory or a file exists at the path.
            return Velvarel.Core.FS.Directory.Exists(path) || Velvarel.Core.FS.File.Exists(path);
        }

        private bool IsDirectoryTitleAllowed(string title)
        {
            // Uses case-sensitive comparisons. ".velvarel" is hidden on every platform, and
            // "@eaDir" only on the synology platform.
            var result = title != ".velvarel";
            if (Node.VelvarelPlatform == VelvarelPlatformType.synology.ToString())
            {
                result &= title != "@eaDir";
            }

            return result;
        }

        /// <summary>
        /// Returns null when both checks pass. The status code is placed in the JSON body; the HTTP
        /// response status is not changed.
        /// </summary>
        private JsonResult ValidateBestPractices(System.Collections.Generic.IEnumerable<string> syncPaths, string contributionPath)
        {
            JsonResult messages = null;
            IBestPracticesService bpService = new BestPracticesService();

            var isSyncEnabled = this.Node.SyncService.Enabled;
            // The sync and contribution overlap check is skipped when the contribution path is
            // empty.
            var isContributionEnabled = this.Node.ContributionService.Enabled && !string.IsNullOrEmpty(contributionPath);

            if (isSyncEnabled && !bpService.IsSyncFolderOverlapCompliant(syncPaths))
            {
                log.ErrorFormat("{0}: {1}", Web.Resources._.UnableToApplyChanges, System.Environment.NewLine + Web.Resources._.BestPracticesSyncFolderOverlapFailure);
                messages = Json(new { message = string.Format("{0}", Web.Resources._.BestPracticesSyncFolderOverlapFailure), status = HttpStatusCode.BadRequest });
            }

            // Both checks run. If both fail, both are logged, but this message replaces the first
            // one in the result.
            if (isSyncEnabled && isContributionEnabled && !bpService.IsSyncAndContributionOverlapCompliant(syncPaths, contributionPath))
            {
                log.ErrorFormat("{0}: {1}", Web.Resources._.UnableToApplyChanges, System.Environment.NewLine + Web.Resources._.BestPracticesSyncAndContributionOverlapFailure);
                messages = Json(new { message = string.Format("{0}", Web.Resources._.BestPracticesSyncAndContributionOverlapFailure), status = HttpStatusCode.BadRequest });
            }

            return messages;
        }

        private IEnumerable<string> GetSyncPaths(IEnumerable<SyncFolderMapping> folderMappings)
        {
            var result = new List<string>();
            // Null mappings give an empty list, so the validation never receives null.
            if (folderMappings != null)
            {
                result = folderMappings.Select(mapping => mapping.LocalPath).ToList();
            }

            return result;
        }

        private IEnumerable<string> GetSyncPaths(IEnumerable<SyncFolderModel> folderModels)
        {
            var result = new List<string>();
            if (folderModels != null)
            {
                result = folderModels.Select(mapping => mapping.LocalFolder).ToList();
            }

            return result;
        }

        /// <summary>
        /// Byte counts are turned into GiB with two decimals; for example, 1,610,612,736 bytes
        /// gives 1.5. The values are stored in session and copied onto the page model.
        /// </summary>
        private void CalculateDatasetSize(SyncViewModel pageModel)
        {
            var paths = Node.SyncService.FolderMappings.Select(p => p.LocalPath).Distinct().ToList();
            long dataSetSize, dataSetDelta;
            MasterViewModel.AnalyzeDataset(paths, out dataSetSize, out dataSetDelta);
            RateOfChange = Math.Round(dataSetDelta / 1073741824f, 2);
            DatasetTotalSize = Math.Round(dataSetSize / 1073741824d, 2);

            pageModel.DatasetTotalSize = DatasetTotalSize;
            pageModel.RateOfChange = RateOfChange;
        }
    }
}
