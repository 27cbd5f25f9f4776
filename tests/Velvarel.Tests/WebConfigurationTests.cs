/*
 * Runs the node's configuration and diagnostics MVC controllers in-process, one action at a time,
 * through Call. Call builds a fake HTTP context, runs the controller's OnActionExecuting filter,
 * then the action. Every call shares one FakeSession, so the sign-in made in the constructor and
 * whatever each page stores carry over to the next page. The controllers talk to a FakeCloud that
 * hands each HttpListenerContext to Answer, which serves in-memory lists of customers and nodes.
 * The JSON serializer is the one taken from a real CloudControlClient. Each test gets a fresh
 * current directory holding a node.config aimed at the fake, and the class sits in the
 * CurrentDirectory collection because that directory is process-wide.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Newtonsoft.Json;
using Velvarel.Control.Client;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Rest;
using Velvarel.Node;
using Velvarel.Node.Web.Controllers;
using Velvarel.Node.Web.Models;
using Velvarel.Node.Web.Utility;
using Velvarel.Storage.Node.Contribution;
using Xunit;
using CloudNode = Velvarel.Control.Client.Model.Node;

namespace Velvarel.Tests
{
    /// <summary>
    /// The configuration pages' jobs, each driven through ConfigurationController/DiagnosticsController actions
    /// (filters included) in one session, against a small fake cloud control.
    /// </summary>
    [Collection("CurrentDirectory")]
    public sealed class WebConfigurationTests : IDisposable
    {
        private readonly FakeCloud cloud;
        // the JSON serializer a CloudControlClient speaks, with its converters
        private readonly JsonSerializer json = (JsonSerializer)typeof(RestfulClient).GetField("jsonSerializer", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(new CloudControlClient(new Uri("http://127.0.0.1/"), string.Empty, string.Empty));
        /// <summary>
        /// These lists are what the fake cloud has stored. Answer reads and changes them under the
        /// nodes lock.
        /// </summary>
        private readonly List<Customer> customers = new List<Customer>();
        private readonly List<CloudNode> nodes = new List<CloudNode>();
        /// <summary>
        /// This is the fake's base address, written into node.config and into the session.
        /// </summary>
        private readonly string cloudUrl;
        private readonly string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Restored in Dispose, since the current directory is shared by the whole process.
        /// </summary>
        private readonly string previousDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// One session serves every Call in a test, so values set by the sign-in and by each page
        /// are seen by the next action.
        /// </summary>
        private readonly FakeSession session = new FakeSession();
        /// <summary>
        /// The fake gives this id both to the signed-in user and to that user's manager
        /// organization.
        /// </summary>
        private readonly OverlayId userId = OverlayId.Random();

        public WebConfigurationTests()
        {
            cloud = new FakeCloud(json, 404, Answer);
            cloudUrl = cloud.Url;

            // node.config and oobe.txt live in the current directory; NodeSettings caches the one it read first
            Directory.CreateDirectory(directory);
            // Switching first makes the relative "node.config" written below land in the test's
            // own folder.
            Environment.CurrentDirectory = directory;
            // The configSections entry registers the node element with NodeSettings' type so the
            // configuration system can load it.
            File.WriteAllText("node.config", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <configSections>\n" +
                "    <section name=\"node\" type=\"Velvarel.Node.NodeSettings, Velvarel.Node\" requirePermission=\"false\" />\n" +
                "  </configSections>\n  <node version=\"1.2\" serverAddress=\"" + cloudUrl + "\" />\n</configuration>\n"); // a node not created yet
            // Both static fields are nulled by reflection, so this test's node.config is read
            // rather than one cached by an earlier test.
            foreach (string name in new[] { "configuration", "settings" })
                typeof(NodeSettings).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);

            // The address is set before signing in so the sign-in goes to the fake.
            session["CloudAddress"] = cloudUrl;
            var login = Call(new HomeController(), "LoginPost", c => c.LoginPost(new LoginDataModel { Email = "ann@example.com", Password = "secret12" }));
            Assert.Equal("/Home/Eula", Field(login, "redirect"));
            // Later Call checks expect no filter result, so the EULA is marked accepted directly
            // in the session.
            session["NeedsToAcceptEula"] = false;
        }

        public void Dispose()
        {
            // The fake listener stops before the test folder is removed.
            cloud.Dispose();
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(directory, true);
        }

        [Fact]
        public void GeneralSavesTheDeviceAndCreatesOrPicksACustomer()
        {
            // With no customers stored yet, the page offers the customer drop-down with an empty
            // list.
            var page = (GeneralModel)Model(Call(new ConfigurationController(), "General", c => c.General()));
            Assert.True(page.ShowCustomerDropDown);
            Assert.Empty(page.CustomerList);

            // "new" together with a name makes the page post a new customer to the fake.
            General("new", "Acme");
            Assert.Equal("Acme", customers.Single().Name);
            var node = Node();
            Assert.Equal("node-a", node.Name);
            Assert.Equal("Lab 2", node.Location);
            Assert.Equal(customers[0].Id, node.CustomerId);
            // Both services are on because General sends IsSyncNode and IsStorageNode as true.
            Assert.True(node.SyncService.Enabled && node.ContributionService.Enabled);

            // the page refuses a customer name in its list (uniqueCustomerNameRequired); picking it creates none
            page = (GeneralModel)Model(Call(new ConfigurationController(), "General", c => c.General()));
            Assert.Equal(new[] { "Acme" }, page.CustomerList.Select(c => c.Name));
            // Picking an existing customer by its id string adds no customer.
            General(customers[0].Id.ToString(), null);
            Assert.Single(customers);
        }

        [Fact]
        public void EnvironmentSavesSpeedsBusinessHoursAndDays()
        {
            General("self", null);
            var environment = new EnvironmentModel
            {
                DownloadSpeedDisplay = 20, DownloadSpeedSuffix = TransferSpeedSuffix.Mbps,
                UploadSpeedDisplay = 512, UploadSpeedSuffix = TransferSpeedSuffix.Kbps,
                BusinessHoursStart = new TimeModel { TimeString = "9:00", Period = Meridiem.AM },
                BusinessHoursEnd = new TimeModel { TimeString = "5:30", Period = Meridiem.PM },
                FridayIsBusinessDay = false, SaturdayIsBusinessDay = true,
            };
            // On success the action returns JSON whose url names the next page.
            Assert.Equal("/Configuration/Folders", Field(Call(new ConfigurationController(), "PostEnvironment", c => c.PostEnvironment(environment)), "url"));

            var node = Node();
            // 20 Mbps is stored as 20000 and 512 Kbps as 512, so capacities are kept in kilobits
            // per second.
            Assert.Equal(20000, node.DownloadBandwidthCapacity);
            Assert.Equal(512, node.UploadBandwidthCapacity);
            // 5:30 with PM becomes 17:30.
            Assert.Equal(new TimeSpan(17, 30, 0), node.SyncService.BusinessHoursEndTime.TimeOfDay);
            // With Friday off and Saturday on, the flags are Monday through Thursday plus
            // Saturday.
            Assert.Equal(ThrottleDayOfWeek.Monday | ThrottleDayOfWeek.Tuesday | ThrottleDayOfWeek.Wednesday | ThrottleDayOfWeek.Thursday | ThrottleDayOfWeek.Saturday,
                node.SyncService.BusinessDays);
        }

        [Fact]
        public void FoldersBrowseCreateAndRefuseOverlaps()
        {
            General("self", null);
            Directory.CreateDirectory(Path.Combine(directory, "data", "docs"));
            var form = new NameValueCollection { { "directory", Path.Combine(directory, "data") }, { "directory_name", "photos" } };
            // The first post creates data/photos. The identical post then reports failure because
            // the folder now exists.
            Assert.Equal(true, Field(Call(new ConfigurationController(), "CreateDirectory", c => c.CreateDirectory(), form), "success"));
            Assert.Equal(false, Field(Call(new ConfigurationController(), "CreateDirectory", c => c.CreateDirectory(), form), "success"));
            var listing = Call(new ConfigurationController(), "Directories", c => c.Directories(), new NameValueCollection { { "path", Path.Combine(directory, "data") } });
            // The listing's items are read by their title property and hold the existing docs
            // folder plus the new photos.
            Assert.Equal(new[] { "docs", "photos" }, ((System.Collections.IEnumerable)((JsonResult)listing).Data).Cast<object>().Select(d => (string)Field(d, "title")).OrderBy(t => t));

            // A folder nested inside another sync folder is refused with a message about the
            // overlap, and no mapping is saved.
            string message = (string)Field(PostFolders("data/docs", "data/docs/inner"), "message");
            Assert.Contains("overlap", message);
            Assert.Empty(Node().SyncService.FolderMappings);

            // Two sibling folders pass and are saved as absolute paths in the order given.
            Assert.Equal("/Configuration/ContributionSettings", Field(PostFolders("data/docs", "data/photos"), "url"));
            Assert.Equal(new[] { "data/docs", "data/photos" }.Select(p => Path.Combine(directory, p)), Node().SyncService.FolderMappings.Select(m => m.LocalPath));
        }

        [Fact]
        public void ContributionSavesFolderAndPortRefusesASyncFolderAndTellsExcessStorage()
        {
            General("self", null);
            PostFolders("docs");
            string contrib = Path.Combine(directory, "contrib");
            Directory.CreateDirectory(contrib);

            // A fragment store inside the sync folder docs is refused as an overlap.
            Assert.Contains("overlap", (string)Field(PostContribution(Path.Combine(directory, "docs", "fragments")), "message"));
            Assert.Equal("/Configuration/NetworkSettings", Field(PostContribution(contrib), "url"));
            Assert.Equal(contrib, Node().ContributionService.FragmentStorePath);
            Assert.Equal(18731, Node().ContributionService.Port);
            // Saving the store also creates its arrivals subfolder.
            Assert.True(Directory.Exists(Path.Combine(contrib, "arrivals")));
            // The result for the store path is a long that is never negative.
            Assert.True((long)((JsonResult)Call(new ConfigurationController(), "ExcessStorage", c => c.ExcessStorage(contrib))).Data >= 0);
        }

        [Fact]
        public void NetworkSettingsShowTheBandwidthAndPledgeModel()
        {
            General("self", null);
            var page = (BandwidthViewModel)Model(Call(new ConfigurationController(), "NetworkSettings", c => c.NetworkSettings()));
            // The minimum of 1 matches the fake's MinimumPledge of 1L << 30, the same unit in
            // which a quota of 20 becomes 20L << 30 in the last test.
            Assert.Equal(5, page.PledgeTickInterval);
            Assert.True(page.IsContribEnabled);
            Assert.Equal(1, page.MinimumContributionAmount);
            Assert.Equal("Finish", page.ButtonLabel);
        }

        [Fact]
        public void PortTestAndPortMappingGoThroughTheCloudAndThePortMapper()
        {
            General("self", null);
            int port = FakeCloud.FreePort();
            // TestPort goes through the fake's TestPortForwarding, which reports Open only if an
            // HTTP request to the end point gets any response.
            Assert.Equal(true, ((JsonResult)Call(new ConfigurationController(), "TestPort", c => c.TestPort(port))).Data);

            // the port mapper of pelbevia, over IPC
            var channel = new IpcServerChannel("test-portmapper", "velvarel-contrib");
            ChannelServices.RegisterChannel(channel, false);
            var mapper = new FakePortMapper();
            RemotingServices.Marshal(mapper, "PortMapper");
            try
            {
                Call(new ConfigurationController(), "General", c => c.General()); // asks for a new mapping
                Assert.Equal(1, ((JsonResult)Call(new ConfigurationController(), "CreatePortMapping", c => c.CreatePortMapping())).Data); // Success
                // The fake's mapped port 40001 replaces the 18731-style port the node had.
                Assert.Equal(40001, Node().ContributionService.Port);
            }
            finally
            {
                // Cleanup runs in finally so the IPC name is freed even when an assertion fails.
                RemotingServices.Disconnect(mapper);
                ChannelServices.UnregisterChannel(channel);
            }
        }

        [Fact]
        public void DiagnosticsAndTheirMetricsRenderWithContributionOn()
        {
            General("self", null);
            var page = (DiagnosticsViewModel)Model(Call(new DiagnosticsController(), "Index", c => c.Index()));
            Assert.Equal(0, page.NumberOfFoldersBeingSyncd);
            // GetMetrics returns the same view model type, wrapped as JSON data.
            var metrics = (DiagnosticsViewModel)((JsonResult)Call(new DiagnosticsController(), "GetMetrics", c => c.GetMetrics())).Data;
            Assert.True(metrics.IsContribEnabled);
            Assert.Equal("node-a", metrics.DeviceName);
        }

        [Fact]
        public void TheLastStepCreatesTheNodeWritesNodeConfigAndRestartsTheServices()
        {
            General("self", null, false); // sync folders would be created through the binary /api/v0 calls
            string contrib = Path.Combine(directory, "contrib");
            Directory.CreateDirectory(contrib);
            PostContribution(contrib);

            // the services are restarted through VelvarelNode.sh beside the node's assemblies' folder
            string script = Velvarel.Node.Api.Node.UnixControlScriptPath, calls = Path.Combine(directory, "calls");
            File.WriteAllText(script, "echo \"$@\" >> '" + calls + "'\n");
            try
            {
                // Both business-hours percentages are 50, and the quota is 20.
                var bandwidth = new BandwidthViewModel { BusinessHoursDownloadBandwidthPercentage = 50, BusinessHoursUploadBandwidthPercentage = 50, CommittedStorageQuota = 20 };
                Assert.Equal("/Home", Field(Call(new ConfigurationController(), "PostNetworkSettings", c => c.PostNetworkSettings(bandwidth)), "url"));
            }
            finally
            {
                // Deleted in finally so a failed assertion does not leave the script next to the
                // assemblies.
                File.Delete(script);
            }

            // The fake received exactly one node, posted with a random id and secret.
            CloudNode created = nodes.Single();
            Assert.Equal("node-a", created.Name);
            // The quota of 20 is stored as 20 << 30 of pledged space.
            Assert.Equal(20L << 30, created.StorageNode.PledgedSpace);
            Assert.False(File.Exists("oobe.txt"));
            string config = File.ReadAllText("node.config");
            // node.config now holds the created node's id and the store path.
            Assert.Contains("nodeId=\"" + created.Id + "\"", config);
            Assert.Contains("fragmentStorePath=\"" + contrib + "\"", config);
            // The contribution service is restarted before sync.
            Assert.Equal(new[] { "restart contrib", "restart sync" }, File.ReadAllLines(calls));
        }

        /// <summary>
        /// Posts the General page with name node-a and location Lab 2. customer goes into
        /// CustomerIdString unchanged, and every successful post redirects to Environment.
        /// </summary>
        private void General(string customer, string newName, bool sync = true)
        {
            var general = new GeneralModel { DeviceName = "node-a", DeviceLocation = "Lab 2", IsSyncNode = sync, IsStorageNode = true, CustomerIdString = customer, NewCustomerName = newName };
            Assert.Equal("/Configuration/Environment", Field(Call(new ConfigurationController(), "PostGeneral", c => c.PostGeneral(general)), "url"));
        }

        /// <summary>
        /// Paths are relative to the test folder, and each cloud folder is named after the last
        /// segment, so data/docs maps to docs.
        /// </summary>
        private ActionResult PostFolders(params string[] paths)
        {
            var model = new SyncViewModel();
            model.Folders.AddRange(paths.Select(p => new SyncFolderModel { LocalFolder = Path.Combine(directory, p), CloudFolder = Path.GetFileName(p) }));
            return Call(new ConfigurationController(), "PostFolders", c => c.PostFolders(model));
        }

        /// <summary>
        /// Port 18731 is the value the contribution test reads back afterwards.
        /// </summary>
        private ActionResult PostContribution(string path)
        {
            var contribution = new ContributionViewModel { ContributionPath = path, Port = 18731 };
            return Call(new ConfigurationController(), "PostContributionSettings", c => c.PostContributionSettings(contribution));
        }

        /// <summary>
        /// Runs Index only to capture the controller, then returns its Node as the saved settings.
        /// </summary>
        private Velvarel.Node.Api.Node Node()
        {
            ConfigurationController controller = null;
            Call(new ConfigurationController(), "Index", c => { controller = c; return c.Index(); });
            return controller.Node;
        }

        /// <summary>Runs an action as MVC does: the controller's filters first, in this test's session.</summary>
        private ActionResult Call<T>(T controller, string action, Func<T, ActionResult> run, NameValueCollection form = null) where T : Controller
        {
            // The route path comes from the type name, so ConfigurationController with General
            // gives /Configuration/General.
            var http = new FakeHttpContext(session, "/" + typeof(T).Name.Replace("Controller", string.Empty) + "/" + action, form ?? new NameValueCollection());
            controller.ControllerContext = new ControllerContext(http, new RouteData(), controller);
            // The action method is looked up by its name alone.
            var descriptor = new ReflectedActionDescriptor(typeof(T).GetMethod(action), action, new ReflectedControllerDescriptor(typeof(T)));
            var executing = new ActionExecutingContext(controller.ControllerContext, descriptor, new Dictionary<string, object>());
            ((IActionFilter)controller).OnActionExecuting(executing);
            // A filter that sets Result, such as a redirect, fails this assertion before the
            // action runs.
            Assert.Null(executing.Result);
            return run(controller);
        }

        private static object Model(ActionResult result)
        {
            // A result that is not a view fails the cast, and so fails the test.
            return ((ViewResult)result).ViewData.Model;
        }

        private static object Field(object result, string name)
        {
            // Accepts either a JsonResult, whose data is read, or any object such as an anonymous
            // object.
            object data = result is JsonResult ? ((JsonResult)result).Data : result;
            PropertyInfo property = data.GetType().GetProperty(name);
            // A missing property gives null, so the caller's assertion fails instead of throwing
            // here.
            return property == null ? null : property.GetValue(data);
        }

        // The cloud control calls the pages make: sign in, user, customers, nodes, echo and the port test.
        private object Answer(HttpListenerContext context, string[] path, string call)
        {
            // call is the HTTP method plus the first path segment, for example "GET Node". The
            // checks run in order, so ThrottleConstants and TestPortForwarding are matched before
            // the general GET Node.
            object answer = null;
            lock (nodes)
            {
                if (call == "POST Session")
                    answer = cloud.Read<Session>(context);
                else if (call == "GET User")
                    answer = new User { Id = userId, Email = path[1], Activated = true, ManagerOrganization = new Organization { Id = userId, Type = OrganizationType.manager } };
                else if (call == "GET Node" && path.Length > 1 && path[1] == "ThrottleConstants")
                    answer = new ThrottleConstants { BpsPerContributionByte = 1e-6, MinimumBitRate = 256000, MinimumPledge = 1L << 30 };
                else if (path[0] == "Node" && path.Length > 1 && path[1] == "TestPortForwarding")
                    answer = new NodeConnectivityTestResult { TestResult = Answers(context.Request.QueryString["endPoint"]) ? NodeTestResult.Open : NodeTestResult.Failed };
                else if (call == "GET Node")
                    answer = nodes;
                else if (call == "POST Node" || call == "PUT Node")
                {
                    // On PUT, the node replaces the entry with the same id. On POST, the node
                    // first gets a fresh id and secret, so RemoveAll finds nothing.
                    var node = cloud.Read<CloudNode>(context);
                    if (call == "POST Node")
                    {
                        node.Id = OverlayId.Random();
                        node.SecretKey = OverlayId.Random();
                    }

                    nodes.RemoveAll(n => n.Id == node.Id);
                    nodes.Add(node);
                    answer = node;
                }
                else if (call == "GET Customer")
                    answer = customers;
                else if (call == "POST Customer")
                {
                    var customer = cloud.Read<Customer>(context);
                    customer.Id = OverlayId.Random();
                    customers.Add(customer);
                    answer = customer;
                }
                else if (call == "GET Echo")
                    answer = new EchoResult { EndPoint = context.Request.RemoteEndPoint };
            }

            // Calls that match no branch are answered with null.
            return answer;
        }

        /// <summary>Whether the end point answers HTTP at /Stats, as the port test's page there does.</summary>
        private static bool Answers(string endPoint)
        {
            // Any HTTP response counts, even an error status.
            try
            {
                using (WebRequest.Create("http://" + endPoint + "/Stats").GetResponse())
                    return true;
            }
            catch (WebException e)
            {
                // A WebException that still carries a response means something answered. Without
                // one, as when the connection is refused or times out, the result is false.
                return e.Response != null;
            }
        }

        /// <summary>
        /// Only session, request and response are supplied. Other HttpContextBase members keep
        /// their base behaviour, which throws NotImplementedException.
        /// </summary>
        private sealed class FakeHttpContext : HttpContextBase
        {
            private readonly HttpSessionStateBase session;
            private readonly FakeRequest request;
            private readonly FakeResponse response = new FakeResponse();

            public FakeHttpContext(HttpSessionStateBase session, string path, NameValueCollection form)
            {
                this.session = session;
                request = new FakeRequest(path, form);
            }

            public override HttpSessionStateBase Session { get { return session; } }
            public override HttpRequestBase Request { get { return request; } }
            public override HttpResponseBase Response { get { return response; } }
        }

        private sealed class FakeRequest : HttpRequestBase
        {
            private readonly string path;
            private readonly NameValueCollection form;

            public FakeRequest(string path, NameValueCollection form)
            {
                this.path = path;
                this.form = form;
            }

            public override string Path { get { return path; } }
            /// <summary>
            /// Params and the indexer both read the form given to Call, so a value such as
            /// Request["path"] comes from there.
            /// </summary>
            public override NameValueCollection Params { get { return form; } }
            public override string this[string key] { get { return form[key]; } }
        }

        private sealed class FakeResponse : HttpResponseBase
        {
            /// <summary>
            /// Starts at 200 and stays settable so actions can change it.
            /// </summary>
            public override int StatusCode { get; set; } = 200;
        }

        private sealed class FakeSession : HttpSessionStateBase
        {
            private readonly Dictionary<string, object> values = new Dictionary<string, object>();

            public override object this[string name]
            {
                // A missing key reads as null, as with ASP.NET session state.
                get { object value; return values.TryGetValue(name, out value) ? value : null; }
                set { values[name] = value; }
            }

            public override void Remove(string name)
            {
                values.Remove(name);
            }
        }

        /// <summary>A router that maps any port as asked, as pelbevia's PortMapper answers over IPC.</summary>
        private sealed class FakePortMapper : MarshalByRefObject, IPortMapper
        {
            public bool StartDeviceDiscovery(int timeout = 15) { return true; }
            public void CancelDeviceDiscovery() { }
            public EnablePortResult GetEnablePortStatus() { return new EnablePortResult { DeviceCount = 1 }; }
            public void Dispose() { }

            public EnablePortResult EnablePortMapping(ushort port, bool findNewPortOnConflict, bool startDiscovery)
            {
                // Reports port 40001 as enabled whatever port was asked for.
                return new EnablePortResult { Port = 40001, Status = EnablePortStatus.Enabled, ExternalDeviceFound = true, DeviceCount = 1 };
            }
        }
    }
}
