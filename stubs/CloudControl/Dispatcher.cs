// Stand-in for the maker's cloud control server: routes each request of CloudControlClient to its answer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Velvarel.Control.Client.Model;
using Velvarel.Core;

namespace CloudControl
{
    public sealed partial class Dispatcher
    {
        private readonly Store store;

        public Dispatcher(Store store)
        {
            this.store = store;
        }

        public void Serve(HttpListenerContext context)
        {
            var call = new Call(context);
            try
            {
                object answer;
                if (!call.IsApi && call.Seg(0) == "Node" && call.Seg(1) == "TestPortForwarding")
                    answer = TestPortForwarding(call); // connects back: not under the store's lock
                else
                    lock (store)
                        answer = call.IsApi ? DispatchApi(call) : Dispatch(call);

                call.Reply(answer);
            }
            catch (Fail e)
            {
                call.Refuse(e.Status, e.Message);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0} {1}: {2}", call.Method, context.Request.RawUrl, e);
                call.Refuse(HttpStatusCode.InternalServerError, e.Message);
            }
        }

        private object Dispatch(Call call)
        {
            string method = call.Method, head = call.Seg(0), id = call.Seg(1), verb = call.Seg(2);
            switch (method + " " + head)
            {
                case "POST Session": return Login(call);
                case "GET Echo": return new EchoResult { EndPoint = call.Context.Request.RemoteEndPoint };
                case "POST Organization": return Register(call.Read<Organization>());
                case "GET User":
                    if (verb == "Get")
                        return UserView(store.Users.Values.FirstOrDefault(u => u.Id == new OverlayId(id)));
                    if (verb == null)
                        Who(call);
                    else if (verb != "RetrieveUnauthenticated")
                        break;
                    return UserView(FindUser(id));
                case "POST User":
                    if (verb == "Activate")
                        return Activate(id, call.Read<User>());
                    break;
                case "GET Customer": return store.Customers.Values.Where(c => c.ManagerOrganizationId == CallerOrganization(call)).ToList();
                case "POST Customer": return CreateCustomer(call, call.Read<Customer>());
                case "GET Node":
                    if (id == "ThrottleConstants")
                        return store.Throttle;
                    if (id == null)
                        return store.Nodes.Values.Where(n => store.OrganizationOf[n.Id] == CallerOrganization(call)).ToList();
                    return FindNode(call, id);
                case "POST Node":
                    if (id == null)
                        return CreateNode(call, call.Read<Node>());
                    if (verb == "Restore")
                        return Restore(FindNode(call, id));
                    if (verb == "Heartbeat")
                        return Heartbeat(FindNode(call, id), call.Read<Node>());
                    if (verb == "AuthorizeLogs")
                        return AuthorizeLogs(call, FindNode(call, id), call.Read<CollectLogRequest>());
                    break;
                case "PUT Node": return UpdateNode(FindNode(call, id), call.Read<Node>());
                case "POST Fragment":
                    if (id == "Confirm" || id == "Reconfirm")
                        return Confirm(CallerNode(call), call.Read<List<FragmentId>>());
                    break;
                case "POST Blob":
                    store.BcheckReports.Add(call.Read<BcheckReport>());
                    return null;
                case "PUT _logs": return PutLog(call);
                case "POST _admin":
                    if (id == "task")
                        return QueueTask(call);
                    break;
            }

            throw new Fail(HttpStatusCode.NotFound, "no such resource");
        }

        #region Sessions and accounts

        private OverlayId Who(Call call)
        {
            Cookie cookie = call.Context.Request.Cookies[".VELVAREL"];
            OverlayId principal;
            if (cookie == null || !store.Sessions.TryGetValue(cookie.Value, out principal))
                throw new Fail(HttpStatusCode.Unauthorized, "login required");

            return principal;
        }

        private OverlayId CallerOrganization(Call call)
        {
            return store.OrganizationOf[Who(call)];
        }

        private Node CallerNode(Call call)
        {
            Node node;
            if (!store.Nodes.TryGetValue(Who(call), out node))
                throw new Fail(HttpStatusCode.Forbidden, "only nodes may do this");

            return node;
        }

        private Session Login(Call call)
        {
            var session = call.Read<Session>();
            User user;
            Node node;
            OverlayId principal, nodeId;
            if (store.Users.TryGetValue(session.Email ?? string.Empty, out user) && user.Activated && user.Password == session.Password)
                principal = user.Id;
            else if (OverlayId.TryParse(session.Email, out nodeId) && store.Nodes.TryGetValue(nodeId, out node) && node.SecretKey.ToString() == session.Password)
                principal = nodeId;
            else
                throw new Fail(HttpStatusCode.Unauthorized, "wrong user name or password");

            string token = Guid.NewGuid().ToString("N");
            store.Sessions[token] = principal;
            call.Context.Response.SetCookie(new Cookie(".VELVAREL", token, "/"));
            return new Session { Email = session.Email, Durable = session.Durable, Version = session.Version };
        }

        private User FindUser(string email)
        {
            User user;
            if (email == null || !store.Users.TryGetValue(email, out user))
                throw new Fail(HttpStatusCode.NotFound, "no such user");

            return user;
        }

        /// <summary>Registers the organization's user, or answers the organization an e-mail address already has.</summary>
        private Organization Register(Organization organization)
        {
            if (organization.User == null || string.IsNullOrEmpty(organization.User.Email))
                throw new Fail(HttpStatusCode.BadRequest, "an organization needs a user e-mail address");

            User user;
            if (!store.Users.TryGetValue(organization.User.Email, out user))
            {
                user = organization.User;
                user.Id = OverlayId.Random();
                user.Activated = false;
                store.Users[user.Email] = user;

                organization.Id = OverlayId.Random();
                organization.User = null;
                organization.RegistrationDate = DateTime.UtcNow;
                store.Organizations[organization.Id] = organization;
                store.OrganizationOf[user.Id] = organization.Id;
            }

            Organization answer = Call.Copy(store.Organizations[store.OrganizationOf[user.Id]]);
            answer.User = UserView(user);
            answer.User.ManagerOrganization = null;
            return answer;
        }

        private User Activate(string email, User request)
        {
            User user = FindUser(email);
            if (user.Activated)
                throw new Fail(HttpStatusCode.Conflict, "Activate user failed: the user is already activated");
            if (string.IsNullOrEmpty(request.Password) || (request.ConfirmPassword != null && request.ConfirmPassword != request.Password))
                throw new Fail(HttpStatusCode.BadRequest, "Activate user failed: the passwords are missing or differ");

            user.Password = request.Password;
            user.FirstName = request.FirstName ?? user.FirstName;
            user.LastName = request.LastName ?? user.LastName;
            user.Activated = true;
            user.ActivatedDateTime = DateTime.UtcNow;
            return UserView(user);
        }

        /// <summary>A copy of the user without its password, with its organization.</summary>
        private User UserView(User user)
        {
            if (user == null)
                throw new Fail(HttpStatusCode.NotFound, "no such user");

            User answer = Call.Copy(user);
            answer.Password = null;
            answer.ConfirmPassword = null;
            answer.ManagerOrganization = Call.Copy(store.Organizations[store.OrganizationOf[user.Id]]);
            answer.ManagerOrganization.User = null;
            return answer;
        }

        private Customer CreateCustomer(Call call, Customer customer)
        {
            customer.Id = OverlayId.Random();
            customer.ManagerOrganizationId = CallerOrganization(call);
            store.Customers[customer.Id] = customer;
            return customer;
        }

        #endregion

        #region Nodes

        private Node FindNode(Call call, string id)
        {
            OverlayId nodeId;
            Node node;
            if (!OverlayId.TryParse(id, out nodeId) || !store.Nodes.TryGetValue(nodeId, out node))
                throw new Fail(HttpStatusCode.NotFound, "no such node");
            if (store.OrganizationOf[nodeId] != CallerOrganization(call))
                throw new Fail(HttpStatusCode.Forbidden, "the node belongs to another organization");

            return node;
        }

        private Node CreateNode(Call call, Node node)
        {
            node.Id = OverlayId.Random();
            node.SecretKey = OverlayId.Random();
            if (node.StorageNode != null)
                node.StorageNode.Id = node.Id;
            if (node.SyncNode != null)
                node.SyncNode.Id = node.Id;

            store.Nodes[node.Id] = node;
            store.OrganizationOf[node.Id] = CallerOrganization(call);
            return node;
        }

        private Node UpdateNode(Node stored, Node update)
        {
            update.Id = stored.Id;
            update.SecretKey = stored.SecretKey;
            store.Nodes[stored.Id] = update;
            return update;
        }

        private NodeRestoreResult Restore(Node node)
        {
            node.SecretKey = OverlayId.Random();
            return new NodeRestoreResult { SecretKey = node.SecretKey };
        }

        /// <summary>Records where the node's storage service is reachable and hands over its pending tasks.</summary>
        private List<NodeTask> Heartbeat(Node node, Node beat)
        {
            node.LastSeenIPAddress = beat.LastSeenIPAddress ?? node.LastSeenIPAddress;
            node.SoftwareVersion = beat.SoftwareVersion ?? node.SoftwareVersion;
            if (beat.StorageNode != null)
            {
                if (node.StorageNode == null)
                    node.StorageNode = new StorageNode { Id = node.Id, CreatedDate = DateTime.UtcNow };

                node.StorageNode.IPEndPoint = beat.StorageNode.IPEndPoint; // none when the node signs off
                node.StorageNode.LastHeartBeatTime = DateTime.UtcNow;
                node.StorageNode.VolumeSize = beat.StorageNode.VolumeSize;
                node.StorageNode.VolumeFreeSpace = beat.StorageNode.VolumeFreeSpace;
                node.StorageNode.Metrics = beat.StorageNode.Metrics ?? node.StorageNode.Metrics;
            }

            List<NodeTask> tasks;
            bool signingOff = beat.StorageNode != null && beat.StorageNode.IPEndPoint == null;
            if (signingOff || !store.Tasks.TryGetValue(node.Id, out tasks))
                return new List<NodeTask>(); // a stopping node would drop them

            store.Tasks.Remove(node.Id);
            return tasks;
        }

        /// <summary>Asks the node's end point for "/Stats", the page the port test serves there.</summary>
        private NodeConnectivityTestResult TestPortForwarding(Call call)
        {
            OverlayId caller;
            lock (store)
                caller = Who(call);

            string text = call.Arg("endPoint") ?? string.Empty;
            int colon = text.LastIndexOf(':');
            IPAddress address;
            int port;
            if (colon < 0 || !IPAddress.TryParse(text.Substring(0, colon).Trim('[', ']'), out address) || !int.TryParse(text.Substring(colon + 1), out port))
                throw new Fail(HttpStatusCode.BadRequest, "endPoint must be address:port");

            var result = new NodeConnectivityTestResult { NodeId = caller, TestResult = NodeTestResult.Failed };
            try
            {
                var request = WebRequest.Create(string.Format("http://{0}/Stats", new IPEndPoint(address, port)));
                request.Timeout = 10000;
                using (request.GetResponse())
                    result.TestResult = NodeTestResult.Open;
            }
            catch (WebException e)
            {
                if (e.Response != null)
                {
                    e.Response.Close();
                    result.TestResult = NodeTestResult.Open; // something answered over HTTP there
                }
            }

            return result;
        }

        private CollectLogResponse AuthorizeLogs(Call call, Node node, CollectLogRequest request)
        {
            var urls = new Dictionary<string, string>();
            foreach (string name in request.Logs ?? new string[0])
            {
                store.Logs[node.Id + "/" + name] = null;
                urls[name] = string.Format("http://{0}/_logs/{1}/{2}", call.Context.Request.Url.Authority, node.Id, Uri.EscapeDataString(name));
            }

            return new CollectLogResponse { AuthorizedLogs = urls };
        }

        private string PutLog(Call call)
        {
            string key = call.Seg(1) + "/" + call.PathFrom(2);
            if (!store.Logs.ContainsKey(key))
                throw new Fail(HttpStatusCode.Forbidden, "this log was not authorized");

            store.Logs[key] = call.ReadBytes();
            return string.Format("stored {0} bytes", store.Logs[key].Length);
        }

        /// <summary>The stand-in's own control: queues a task for a node's next heartbeat (type recovery, adjust, or bcheck of a target node's fragment).</summary>
        private object QueueTask(Call call)
        {
            OverlayId nodeId;
            if (!OverlayId.TryParse(call.Arg("node"), out nodeId) || !store.Nodes.ContainsKey(nodeId))
                throw new Fail(HttpStatusCode.NotFound, "no such node");

            Func<string, long> value = name => long.Parse(call.Arg(name) ?? "0");
            NodeTask task;
            OverlayId target;
            FragmentId fragment;
            if (call.Arg("type") == "bcheck" && OverlayId.TryParse(call.Arg("target"), out target) && store.Nodes.ContainsKey(target) && FragmentId.TryParse(call.Arg("fragment") ?? string.Empty, out fragment))
                task = NodeTask.CreateSubBcheckTask(new OverlayEndPoint { Id = target, EndPoint = store.Nodes[target].StorageNode == null ? null : store.Nodes[target].StorageNode.IPEndPoint }, nodeId, fragment, DateTime.UtcNow);
            else if (call.Arg("type") == "recovery")
                task = NodeTask.CreateRecoveryTask();
            else if (call.Arg("type") == "adjust")
                task = NodeTask.CreateAdjustSettingsTask(value("uploadRate"), value("uploadBurst"), value("downloadRate"), value("downloadBurst"),
                    value("maxConcurrentRequests"), value("maxQueueLength"), value("diskThrottle"), value("confirmBatchLimit"), value("confirmBackoffLimit"));
            else
                throw new Fail(HttpStatusCode.BadRequest, "type must be recovery, adjust or bcheck (with target node and fragment name)");

            if (!store.Tasks.ContainsKey(nodeId))
                store.Tasks[nodeId] = new List<NodeTask>();

            store.Tasks[nodeId].Add(task);
            return null;
        }

        #endregion

        /// <summary>Store for the fragments placed on the node, TentativeStore while a placement on it is pending, Delete otherwise.</summary>
        private List<FragmentConfirmResult> Confirm(Node node, List<FragmentId> fragments)
        {
            return fragments.Select(f =>
            {
                var instruction = FragmentConfirmResult.ConfirmInstruction.Delete;
                BlockState block;
                OverlayId holder;
                if (store.Blocks.TryGetValue(f.BlockId, out block))
                {
                    if (block.Holders.TryGetValue(f.FragmentNumber, out holder))
                        instruction = holder == node.Id ? FragmentConfirmResult.ConfirmInstruction.Store : instruction;
                    else if (block.Targets.ContainsValue(node.Id))
                        instruction = FragmentConfirmResult.ConfirmInstruction.TentativeStore;
                }

                return new FragmentConfirmResult { LegacyBlockId = f.LegacyBlockId, BlockId = f.BlockId, FragmentNumber = f.FragmentNumber, Instruction = instruction };
            }).ToList();
        }
    }
}
