/*
 * Wraps a control-service REST API as asynchronous Begin/End pairs on top of RestfulClient. Begin
 * methods check their arguments where needed and turn them into a relative path and query.
 * BuildUrl makes root routes and BuildApiUrl makes routes under /api/v0/. The Begin method then
 * passes the HTTP method, base URI, body and wire format to the base BeginRequest. The matching
 * End method hands the IAsyncResult to EndRequest and returns the typed value it produces. The
 * constructors set credentials or a cookie, the HTTP and secure base URIs, timeouts, login and
 * error delegates and type serializers before any request can start, and errors are reported
 * through static events shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;

using Velvarel.Control.Client.Model;
using Velvarel.Control.Client.Model.Serializer;
using Velvarel.Core;
using Velvarel.Core.Json;
using Velvarel.Core.Rest;
using Velvarel.Core.Serialization;
using Velvarel.Core.Synchronization;
using Velvarel.Storage.Node;

namespace Velvarel.Control.Client
{
    /// <summary>
    /// Each End method is meant for the IAsyncResult of the Begin method with the same name, and
    /// reads the response as that pair's type.
    /// </summary>
    public sealed class CloudControlClient : RestfulClient, ICloudControlClient
    {
        /// <summary>
        /// Version of the assembly holding this code, read once per process; the user-name
        /// constructor falls back to it when VELVAREL_CLIENT_VERSION is unset or empty.
        /// </summary>
        private static readonly Version clientVersion =
          System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Base address for the two requests sent over plain HTTP, BeginAcceptReferral and
        /// BeginEcho; set once in the constructor and never changed.
        /// </summary>
        private readonly Uri baseUriHttp;
        /// <summary>
        /// Base address for every other request; it equals the server URI unless that URI is plain
        /// HTTP and EnableSsl was true at construction, in which case it is the HTTPS form.
        /// </summary>
        private readonly Uri baseUriSecure;

        /// <summary>
        /// The node id becomes the user name and the secret key the password, both in their
        /// ToString form, so they go through the same login request as a user name and password.
        /// </summary>
        public CloudControlClient(Uri server, OverlayId nodeId, OverlayId secretKey) :
          this(server, nodeId.ToString(), secretKey.ToString()) { }

        /// <summary>
        /// Runs the private constructor first, so base URIs, delegates and serializers already
        /// exist when the credentials are stored here.
        /// </summary>
        public CloudControlClient(Uri server, string userName, string password) : this(server)
        {
            // An explicit VELVAREL_CLIENT_VERSION overrides the assembly version; a value such as
            // "2.5.1" parses, while text Version cannot parse, such as "abc", makes the
            // constructor throw.
            string clientVesion = Environment.GetEnvironmentVariable("VELVAREL_CLIENT_VERSION");
            ClientVersion = string.IsNullOrEmpty(clientVesion) ? clientVersion : new Version(clientVesion);

            // Kept for BeginLogin, which puts UserName and Password into the Session body, and for
            // BeginLogout, which puts UserName into the path.
            UserName = userName;
            Password = password;

            // Sets the base class's ConnectionGroup to the user name, so clients created with the
            // same user name share one group value and clients for different users get different
            // ones.
            ConnectionGroup = userName;
        }

        /// <summary>
        /// UserName, Password and ClientVersion stay null here, so ClientVersion must be assigned
        /// before anything starts BeginLogin, which calls ToString on it.
        /// </summary>
        public CloudControlClient(Uri server, Cookie authCookie) : this(server)
        {
            AuthorizationCookie = authCookie;
        }

        /// <summary>
        /// Shared setup for every public constructor; it takes only the server URI and configures
        /// transport, delegates and serializers before the caller-specific fields are set.
        /// </summary>
        private CloudControlClient(Uri server)
        {
            // The URI as given, before any scheme switch; exposed unchanged through BaseUri.
            BaseUri = server;

            // build base HTTP uri
            var httpBuilder = new UriBuilder(server);
            // Uri.Scheme is always lower case, so this literal comparison matches however the
            // scheme was spelled in the input.
            if (server.Scheme == "https")
            {
                httpBuilder.Scheme = "http";
                if (server.IsDefaultPort)
                    httpBuilder.Port = 80;
                baseUriHttp = httpBuilder.Uri;
                // An HTTPS server URI is used unchanged as the secure base.
                baseUriSecure = server;
            }
            else if (EnableSsl)
            {
                httpBuilder.Scheme = "https";
                if (server.IsDefaultPort)
                    httpBuilder.Port = 443;
                baseUriHttp = server;
                baseUriSecure = httpBuilder.Uri;
            }
            else
            {
                //use host:port from config over HTTP
                baseUriHttp = server;
                // Plain HTTP with EnableSsl false: both bases point at the same URI, so requests
                // sent to baseUriSecure also go over HTTP.
                baseUriSecure = server;
            }

            // Persistent HTTP/1.1 connections for every request made by this instance.
            KeepAlive = true;
            ProtocolVersion = HttpVersion.Version11;

            // define delegates
            SetLoginDelegates(BeginLogin, EndLogin, ".VELVAREL");
            // Routes the base class's error callbacks to the static ErrorThrown and
            // AuthenticationFailure events. The login pair handed to SetLoginDelegates just before
            // is this class's own BeginLogin/EndLogin.
            SetErrorDelegates(OnErrorThrown, OnAuthenticationFailure);

            // set default values
            ConnectionTimeout = 100000;  // 100 sec
            ResponseTimeout = 300000;    // 5 min
            ReadWriteTimeout = 30000;    // 30 sec
            RetrySleepTime = 0;

            // Runs last, so every serializer and the OverlayId JSON converter are registered
            // before any Begin method can be called on the new instance.
            InitilizeSerializersAndConverters();
        }

        /// <summary>
        /// Static and shared by every instance in the process; it affects only clients constructed
        /// after it is set, and only when their server URI is plain HTTP.
        /// </summary>
        internal static bool EnableSsl { get; set; }
        /// <summary>
        /// Sent as Session.Version by BeginLogin; publicly settable, so a caller can replace the
        /// value chosen by the constructor.
        /// </summary>
        public System.Version ClientVersion { get; set; }
        /// <summary>
        /// The server URI exactly as passed to the constructor, not the derived HTTP or secure
        /// form.
        /// </summary>
        public Uri BaseUri { get; private set; }
        public string UserName { get; private set; }
        /// <summary>
        /// Private; read only by BeginLogin when it builds the Session body.
        /// </summary>
        private string Password { get; set; }

        /// <summary>
        /// The flag is always sent, as True or False: BuildUrl("/Customer/",
        /// "includeBillingDetails=False") gives
        /// "/Customer/?format=bin&amp;includeBillingDetails=False".
        /// </summary>
        public IAsyncResult BeginListCustomers(AsyncCallback callback, object state, bool includeBillingDetails = false)
        {
            var values = new NameValueCollection();
            values.Add("includeBillingDetails", includeBillingDetails.ToString());

            string path = BuildUrl("/Customer/", ToQueryString(values));
            // Request type Customer with no body; the response is read as a list of customers.
            return BeginRequest<Customer, List<Customer>>(
                "GET", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        /// <summary>
        /// Returns whatever EndRequest placed in the out argument, exposing the List only as
        /// IEnumerable.
        /// </summary>
        public IEnumerable<Customer> EndListCustomers(IAsyncResult asyncResult)
        {
            List<Customer> customers = null;
            EndRequest(asyncResult, out customers);
            return customers;
        }

        public IAsyncResult BeginCreateCustomer(Customer customer, AsyncCallback callback, object state)
        {
            // A null customer is rejected before any path is built, so no request starts.
            if (customer == null)
                throw new ArgumentNullException("customer");

            string path = BuildUrl("/Customer", null);
            return BeginRequest<Customer, Customer>(
                "POST", baseUriSecure, path, customer, true, false, callback, state, false, Format.Json);
        }

        public Customer EndCreateCustomer(IAsyncResult asyncResult)
        {
            Customer customer = null;
            EndRequest(asyncResult, out customer);
            return customer;
        }

        public IAsyncResult BeginDeleteCustomer(OverlayId customerId, AsyncCallback callback, object state)
        {
            // An id equal to a freshly constructed OverlayId is refused; any other value goes into
            // the path in its ToString form.
            if (customerId == new OverlayId())
                throw new ArgumentException("customer identity is invalid.");

            string path = BuildUrl(string.Format("/Customer/{0}", customerId), null);
            return BeginRequest<Customer, Customer>(
                "DELETE", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public Customer EndDeleteCustomer(IAsyncResult asyncResult)
        {
            Customer customer = null;
            EndRequest(asyncResult, out customer);
            return customer;
        }
    
        /// <summary>
        /// With no id the query is empty and BuildUrl yields "/Organization/?format=bin"; with an
        /// id it adds "&amp;organizationId=" followed by the escaped id.
        /// </summary>
        public IAsyncResult BeginRetrieveOrganization(OverlayId? organizationId, AsyncCallback callback, object state)
        {
            var values = new NameValueCollection();
            if (organizationId.HasValue)
                values.Add("organizationId", organizationId.Value.ToString());

            string path = BuildUrl("/Organization/", ToQueryString(values));
            return BeginRequest<Organization, Organization>(
                "GET", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public Organization EndRetrieveOrganization(IAsyncResult asyncResult)
        {
            Organization organization = null;
            EndRequest(asyncResult, out organization);
            return organization;
        }

        /// <summary>
        /// POSTs the node to the collection root "/Node?format=bin"; the server's copy comes back
        /// through EndCreateNode.
        /// </summary>
        public IAsyncResult BeginCreateNode(Node node, AsyncCallback callback, object state)
        {
            if (node == null)
                throw new ArgumentNullException("node");

            string path = BuildUrl("/Node", null);
            return BeginRequest<Node, Node>(
                "POST", baseUriSecure, path, node, true, false, callback, state, false, Format.Json);
        }

        public Node EndCreateNode(IAsyncResult asyncResult)
        {
            Node node = null;
            EndRequest(asyncResult, out node);
            return node;
        }

        /// <summary>
        /// No body and no id check: the node id goes only into the path, as
        /// "/Node/{id}/Trust?format=bin".
        /// </summary>
        public IAsyncResult BeginTrustNode(OverlayId nodeId, AsyncCallback callback, object state)
        {
            string path = BuildUrl(string.Format("/Node/{0}/Trust", nodeId), null);
            return BeginRequest<Node, Node>(
                "POST", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        /// <summary>
        /// Only completes the operation; the Node read back is dropped.
        /// </summary>
        public void EndTrustNode(IAsyncResult asyncResult)
        {
            Node node = null;
            EndRequest(asyncResult, out node);
        }

        public IAsyncResult BeginPromoteNode(OverlayId nodeId, AsyncCallback callback, object state)
        {
            string path = BuildUrl(string.Format("/Node/{0}/Promote", nodeId), null);
            return BeginRequest<Node, Node>(
                "POST", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public void EndPromoteNode(IAsyncResult asyncResult)
        {
            Node node = null;
            EndRequest(asyncResult, out node);
        }

        /// <summary>
        /// Uses NodeRestoreResult for both type arguments and sends no body; that type has its own
        /// serializer registered at construction.
        /// </summary>
        public IAsyncResult BeginRestoreNode(OverlayId nodeId, AsyncCallback callback, object state)
        {
            string path = BuildUrl(string.Format("/Node/{0}/Restore", nodeId), null);
            return BeginRequest<NodeRestoreResult, NodeRestoreResult>(
                "POST", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public NodeRestoreResult EndRestoreNode(IAsyncResult asyncResult)
        {
            NodeRestoreResult nodeRestoreResult = null;
            EndRequest(asyncResult, out nodeRestoreResult);
            return nodeRestoreResult;
        }

        /// <summary>
        /// Requires both a non-null node and a set id, because the id becomes the last path segment
        /// of the PUT.
        /// </summary>
        public IAsyncResult BeginUpdateNode(Node node, AsyncCallback callback, object state)
        {
            if (node == null)
                throw new ArgumentNullException("node");
            if (node.Id == new OverlayId())
                throw new ArgumentException("Node identity is invalid.");

            string path = BuildUrl(string.Format("/Node/{0}", node.Id), null);
            return BeginRequest<Node, Node>(
                "PUT", baseUriSecure, path, node, true, false, callback, state, false, Format.Json);
        }

        public Node EndUpdateNode(IAsyncResult asyncResult)
        {
            Node node = null;
            EndRequest(asyncResult, out node);
            return node;
        }

        public IAsyncResult BeginUpdateCustomer(Customer customer, AsyncCallback callback, object state)
        {
            if (customer == null)
                throw new ArgumentNullException("customer");
            if (customer.Id == new OverlayId())
                throw new ArgumentException("Customer identity is invalid.");

            string path = BuildUrl(string.Format("/Customer/{0}", customer.Id), null);
            return BeginRequest<Customer, Customer>(
                "PUT", baseUriSecure, path, customer, true, false, callback, state, false, Format.Json);
        }

        public Customer EndUpdateCustomer(IAsyncResult asyncResult)
        {
            Customer customer = null;
            EndRequest(asyncResult, out customer);
            return customer;
        }

        /// <summary>
        /// Unlike the other Node routes this one uses Format.Binary, and it reads back a list of
        /// NodeTask rather than a Node.
        /// </summary>
        public IAsyncResult BeginNodeHeartbeat(Node node, AsyncCallback callback, object state)
        {
            if (node == null)
                throw new ArgumentNullException("node");
            if (node.Id == new OverlayId())
                throw new ArgumentException("Node identity is invalid.");

            string path = BuildUrl(string.Format("/Node/{0}/Heartbeat", node.Id), null);
            return BeginRequest<Node, List<NodeTask>>(
                "POST", baseUriSecure, path, node, true, false, callback, state, false, Format.Binary);
        }

        public IList<NodeTask> EndNodeHeartbeat(IAsyncResult asyncResult)
        {
            IList<NodeTask> objs;
            EndRequest(asyncResult, out objs);
            return objs;
        }

        /// <summary>
        /// The CollectLogRequest is the body; only the node id shapes the path.
        /// </summary>
        public IAsyncResult BeginRetrieveAuthorizeLogs(OverlayId nodeId, CollectLogRequest request, AsyncCallback callback, object state)
        {
            string path = BuildUrl(string.Format("/Node/{0}/AuthorizeLogs", nodeId), null);
            return BeginRequest<CollectLogRequest, CollectLogResponse>(
                "POST", baseUriSecure, path, request, true, false, callback, state, false, Format.Json);
        }

        public CollectLogResponse EndRetrieveAuthorizeLogs(IAsyncResult asyncResult)
        {
            CollectLogResponse response;
            EndRequest(asyncResult, out response);
            return response;
        }

        /// <summary>
        /// Same checks as BeginUpdateNode, but POSTs to the UpdateInfo sub-route instead of a PUT
        /// on the node itself.
        /// </summary>
        public IAsyncResult BeginUpdateNodeInfo(Node node, AsyncCallback callback, object state)
        {
            if (node == null)
                throw new ArgumentNullException("node");
            if (node.Id == new OverlayId())
                throw new ArgumentException("Node identity is invalid.");

            string path = BuildUrl(string.Format("/Node/{0}/UpdateInfo", node.Id), null);
            return BeginRequest<Node, Node>(
                "POST", baseUriSecure, path, node, true, false, callback, state, false, Format.Json);
        }

        public Node EndUpdateNodeInfo(IAsyncResult asyncResult)
        {
            Node node;
            EndRequest(asyncResult, out node);
            return node;
        }

        /// <summary>
        /// Same path as BeginRetrieveNode and BeginUpdateNode; only the DELETE method sets this
        /// call apart.
        /// </summary>
        public IAsyncResult BeginDecommissionNode(OverlayId nodeId, AsyncCallback callback, object state)
        {
            string path = BuildUrl(string.Format("/Node/{0}", nodeId), null);
            return BeginRequest<Node, Node>(
                "DELETE", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public void EndDecommissionNode(IAsyncResult asyncResult)
        {
            Node node = null;
            EndRequest(asyncResult, out node);
        }

        /// <summary>
        /// The organization goes into the query, unescaped: BuildUrl gives
        /// "/Node/{nodeId}/Recommission?format=bin&amp;organization={organizationId}".
        /// </summary>
        public IAsyncResult BeginRecommissionNode(OverlayId nodeId, OverlayId organizationId, AsyncCallback callback, object state)
        {
            string path = BuildUrl(string.Format("/Node/{0}/Recommission", nodeId), string.Format("organization={0}", organizationId));
            return BeginRequest<Node, Node>(
                "POST", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public void EndRecommissionNode(IAsyncResult asyncResult)
        {
            Node node = null;
            EndRequest(asyncResult, out node);
        }

        public IAsyncResult BeginRetrieveNode(OverlayId nodeId, AsyncCallback callback, object state)
        {
            string path = BuildUrl(string.Format("/Node/{0}", nodeId), null);
            return BeginRequest<Node, Node>(
                "GET", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public Node EndRetrieveNode(IAsyncResult asyncResult)
        {
            Node node = null;
            EndRequest(asyncResult, out node);
            return node;
        }

        /// <summary>
        /// Lists at the same root that BeginCreateNode posts to; GET versus POST tells them apart.
        /// </summary>
        public IAsyncResult BeginListNodes(AsyncCallback callback, object state)
        {
            string path = BuildUrl("/Node", null);
            return BeginRequest<Node, List<Node>>(
                "GET", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public IEnumerable<Node> EndListNodes(IAsyncResult asyncResult)
        {
            List<Node> nodes = null;
            EndRequest(asyncResult, out nodes);
            return nodes;
        }

        /// <summary>
        /// POST with no body; the node id in the path is the only input.
        /// </summary>
        public IAsyncResult BeginTestConnectivity(OverlayId nodeId, AsyncCallback callback, object state)
        {
            string path = BuildUrl(string.Format("/Node/{0}/TestConnectivity", nodeId), null);
            return BeginRequest<NodeConnectivityTestResult, NodeConnectivityTestResult>(
                "POST", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public NodeConnectivityTestResult EndTestConnectivity(IAsyncResult asyncResult)
        {
            NodeConnectivityTestResult connectivityTestResult;
            EndRequest(asyncResult, out connectivityTestResult);
            return connectivityTestResult;
        }

        public IAsyncResult BeginTestPortForwarding(IPEndPoint endpoint, AsyncCallback callback, object state)
        {
            string path = BuildUrl("/Node/TestPortForwarding/", "endPoint=" + endpoint);
            return BeginRequest<NodeConnectivityTestResult, NodeConnectivityTestResult>(
                "POST", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public NodeConnectivityTestResult EndTestPortForwarding(IAsyncResult asyncResult)
        {
            NodeConnectivityTestResult connectivityTestResult;
            EndRequest(asyncResult, out connectivityTestResult);
            return connectivityTestResult;
        }

        public IAsyncResult BeginRetrieveThrottleConstants(AsyncCallback callback, object state)
        {
            string path = BuildUrl("/Node/ThrottleConstants", null);
            return BeginRequest<ThrottleConstants, ThrottleConstants>(
                "GET", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public ThrottleConstants EndRetrieveThrottleConstants(IAsyncResult asyncResult)
        {
            ThrottleConstants constants = null;
            EndRequest(asyncResult, out constants);

            return constants;
        }

        public IAsyncResult BeginRetrieveThrottleRates(AsyncCallback callback, object state)
        {
            string path = BuildUrl("/Node/ThrottleRates", null);
            return BeginRequest<ThrottleRates, ThrottleRates>(
                "GET", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public ThrottleRates EndRetrieveThrottleRates(IAsyncResult asyncResult)
        {
            ThrottleRates rates = null;
            EndRequest(asyncResult, out rates);
            return rates;
        }

        /// <summary>
        /// Sends the whole list as one PUT body; a null list is rejected before the request starts.
        /// </summary>
        public IAsyncResult BeginCreateAlerts(List<Alert> alerts, AsyncCallback callback, object state)
        {
            if (alerts == null)
                throw new ArgumentNullException("events");

            string path = BuildUrl("/Alert", null);
            return BeginRequest<List<Alert>, Alert>(
                "PUT", baseUriSecure, path, alerts, true, false, callback, state, false, Format.Json);
        }

        /// <summary>
        /// Reads a single Alert as the response and drops it.
        /// </summary>
        public void EndCreateAlerts(IAsyncResult asyncResult)
        {
            Alert alert;
            EndRequest(asyncResult, out alert);
        }

        /// <summary>
        /// The object id is the only filter and goes into the query unescaped as "objectId=...".
        /// </summary>
        public IAsyncResult BeginListAlerts(OverlayId objectId, AsyncCallback callback, object state)
        {
            string path = BuildUrl("/Alert", string.Format("objectId={0}", objectId));
            return BeginRequest<Alert, List<Alert>>(
                "GET", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public IEnumerable<Alert> EndListAlerts(IAsyncResult asyncResult)
        {
            List<Alert> alerts = null;
            EndRequest(asyncResult, out alerts);
            return alerts;
        }

        /// <summary>
        /// dedupId passes through ToQueryString, which escapes it, so a null dedupId makes
        /// Uri.EscapeDataString throw ArgumentNullException while the path is built.
        /// </summary>
        public IAsyncResult BeginDeleteAlerts(OverlayId objectId, string dedupId, AsyncCallback callback,
            object state)
        {
            var values = new NameValueCollection();
            values.Add("dedupId", dedupId);

            string path = BuildUrl("/Alert/" + objectId, ToQueryString(values));
            return BeginRequest<Alert, Alert>(
                "DELETE", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public void EndDeleteAlerts(IAsyncResult asyncResult)
        {
            Alert alert;
            EndRequest(asyncResult, out alert);
        }

        /// <summary>
        /// First of the /api/v0 folder routes: it yields
        /// "/api/v0/folder?nodeId=...&amp;format=bin", or "/api/v0/folder?format=bin" when no node
        /// id is given.
        /// </summary>
        public IAsyncResult BeginListFolders(OverlayId? nodeId, AsyncCallback callback, object state)
        {
            var values = new NameValueCollection();
            if (nodeId.HasValue)
                values.Add("nodeId", nodeId.Value.ToString());

            string path = BuildApiUrl("folder", values);
            return BeginRequest<Folder, List<Folder>>(
                "GET", baseUriSecure, path, null, true, false, callback, state, false, Format.Binary);
        }

        public IList<Folder> EndListFolders(IAsyncResult asyncResult)
        {
            List<Folder> folders = null;
            EndRequest(asyncResult, out folders);
            return folders;
        }

        /// <summary>
        /// Checks run in order: null folder, then FilePath.ValidateRootFolderName on the name;
        /// either failure throws before the request starts.
        /// </summary>
        public IAsyncResult BeginCreateFolder(Folder folder, OverlayId? nodeId, AsyncCallback callback, object state)
        {
            if (folder == null)
                throw new ArgumentNullException("folder cannot be null.");

            if (!FilePath.ValidateRootFolderName(folder.Name))
                throw new ArgumentException("folder name is invalid.");

            var values = new NameValueCollection();
            if (nodeId.HasValue)
                values.Add("nodeId", nodeId.Value.ToString());

            string path = BuildApiUrl("folder", values);
            return BeginRequest<Folder, Folder>(
                "POST", baseUriSecure, path, folder, true, false, callback, state, false, Format.Binary);
        }

        public Folder EndCreateFolder(IAsyncResult asyncResult)
        {
            Folder folder = null;
            EndRequest(asyncResult, out folder);
            return folder;
        }

        /// <summary>
        /// Folder id 0 is refused and the name must be non-empty; the id becomes the "folder/{id}"
        /// segment while the folder itself, name included, is the body.
        /// </summary>
        public IAsyncResult BeginUpdateFolder(Folder folder, OverlayId? nodeId, AsyncCallback callback, object state)
        {
            if (folder == null)
                throw new ArgumentNullException("folder");

            if (folder.Id == 0)
                throw new ArgumentException("folder identity is invalid.");

            if (string.IsNullOrEmpty(folder.Name))
                throw new ArgumentException("folder name cannot be null or empty.");

            var values = new NameValueCollection();
            if (nodeId.HasValue)
                values.Add("nodeId", nodeId.Value.ToString());

            string path = BuildApiUrl("folder/" + folder.Id, values);
            return BeginRequest<Folder, Folder>(
                "PUT", baseUriSecure, path, folder, true, false, callback, state, false, Format.Binary);
        }

        public Folder EndUpdateFolder(IAsyncResult asyncResult)
        {
            Folder folder = null;
            EndRequest(asyncResult, out folder);
            return folder;
        }

        /// <summary>
        /// No id check here; folder id 0 with no node id produces "/api/v0/folder/0?format=bin".
        /// </summary>
        public IAsyncResult BeginRetrieveFolder(ulong folderId, OverlayId? nodeId, AsyncCallback callback, object state)
        {
            var values = new NameValueCollection();
            if (nodeId.HasValue)
                values.Add("nodeId", nodeId.Value.ToString());

            string path = BuildApiUrl("folder/" + folderId, values);
            return BeginRequest<Folder, Folder>(
                "GET", baseUriSecure, path, null, true, false, callback, state, false, Format.Binary);
        }

        public Folder EndRetrieveFolder(IAsyncResult asyncResult)
        {
            Folder folder = null;
            EndRequest(asyncResult, out folder);

            return folder;
        }

        /// <summary>
        /// Same folder route as BeginRetrieveFolder, but the segment is an OverlayId and the
        /// response is read as a bare ulong, which EndRetrieveLegacyFolder returns.
        /// </summary>
        public IAsyncResult BeginRetrieveLegacyFolder(OverlayId folderId, OverlayId? nodeId, AsyncCallback callback, object state)
        {
            var values = new NameValueCollection();
            if (nodeId.HasValue)
                values.Add("nodeId", nodeId.Value.ToString());

            string path = BuildApiUrl("folder/" + folderId, values);
            return BeginRequest<Folder, ulong>(
                "GET", baseUriSecure, path, null, true, false, callback, state, false, Format.Binary);

        }

        public ulong EndRetrieveLegacyFolder(IAsyncResult asyncResult)
        {
            ulong folderOrdinal;
            EndRequest(asyncResult, out folderOrdinal);

            return folderOrdinal;
        }

        /// <summary>
        /// fileSystemId fills the same "folder/{id}" segment that folderId fills in the other
        /// folder calls.
        /// </summary>
        public IAsyncResult BeginDeleteFolder(ulong fileSystemId, OverlayId? nodeId, AsyncCallback callback, object state)
        {
            var values = new NameValueCollection();
            if (nodeId.HasValue)
                values.Add("nodeId", nodeId.Value.ToString());

            string path = BuildApiUrl("folder/" + fileSystemId, values);
            return BeginRequest<Folder, Folder>(
                "DELETE", baseUriSecure, path, null, true, false, callback, state, false, Format.Binary);
        }

        public void EndDeleteFolder(IAsyncResult asyncResult)
        {
            Folder folder = null;
            EndRequest(asyncResult, out folder);
        }

        /// <summary>
        /// Uses the sync/{folderId} route; BeginApplyBatchSummary POSTs to the same path, and GET
        /// versus POST tells them apart.
        /// </summary>
        public IAsyncResult BeginGetSyncParameters(ulong folderId, AsyncCallback callback, object state)
        {
            string path = BuildApiUrl(string.Format("sync/{0}", folderId), null);
            return BeginRequest<object, SyncParameters>(
                "GET", baseUriSecure, path, null, true, true, callback, state, false, Format.Binary);
        }

        public SyncParameters EndGetSyncParameters(IAsyncResult asyncResult)
        {
            SyncParameters syncParams;
            EndRequest(asyncResult, out syncParams);

            return syncParams;
        }

        /// <summary>
        /// The changes query travels as the POST body; a null parameter object is rejected first.
        /// </summary>
        public IAsyncResult BeginGetChanges(ulong folderId, GetChangesParameters getChangesParams, AsyncCallback callback, object state)
        {
            if (getChangesParams == null)
                throw new ArgumentNullException("getChangesParams");

            string path = BuildApiUrl(string.Format("sync/{0}/changes", folderId), null);
            return BeginRequest<GetChangesParameters, GetChangesResult>(
                "POST", baseUriSecure, path, getChangesParams, true, true, callback, state, false, Format.Binary);
        }

        public GetChangesResult EndGetChanges(IAsyncResult asyncResult)
        {
            GetChangesResult getChangesResult;
            EndRequest(asyncResult, out getChangesResult);

            return getChangesResult;
        }

        /// <summary>
        /// Uses the single-type BeginRequest, and EndApplyBatchSummary uses the out-less
        /// EndRequest, so no response value is read.
        /// </summary>
        public IAsyncResult BeginApplyBatchSummary(ulong folderId, SyncSummary batchSummary, AsyncCallback callback, object state)
        {
            string path = BuildApiUrl(string.Format("sync/{0}", folderId), null);
            return BeginRequest<SyncSummary>(
                "POST", baseUriSecure, path, batchSummary, true, true, callback, state, false, Format.Binary);
        }

        public void EndApplyBatchSummary(IAsyncResult asyncResult)
        {
            EndRequest(asyncResult);
        }

        /// <summary>
        /// Null metrics are refused; the response is read back as SyncSessionMetrics and then
        /// dropped by EndReportSyncSessionMetrics.
        /// </summary>
        public IAsyncResult BeginReportSyncSessionMetrics(ulong folderId, SyncSessionMetrics syncSessionMetrics,
            AsyncCallback callback, object state)
        {
            if (syncSessionMetrics == null)
                throw new ArgumentNullException("syncSessionMetrics");

            string path = BuildApiUrl(string.Format("sync/{0}/metrics", folderId), null);
            return BeginRequest<SyncSessionMetrics, SyncSessionMetrics>(
                "POST", baseUriSecure, path, syncSessionMetrics, true, false, callback, state, false, Format.Binary);
        }

        public void EndReportSyncSessionMetrics(IAsyncResult asyncResult)
        {
            SyncSessionMetrics syncSessionMetrics;
            EndRequest(asyncResult, out syncSessionMetrics);
        }

        /// <summary>
        /// ItemId goes into the path in its ToString form, with no escaping.
        /// </summary>
        public IAsyncResult BeginGetSyncItem(ulong folderId, ItemId itemId, AsyncCallback callback, object state)
        {
            string path = BuildApiUrl(string.Format("sync/{0}/items/{1}", folderId, itemId), null);
            return BeginRequest<ItemMetadata, ItemMetadata>(
                "GET", baseUriSecure, path, null, true, false, callback, state, false, Format.Binary);
        }

        public ItemMetadata EndGetSyncItem(IAsyncResult asyncResult)
        {
            ItemMetadata itemMetadata;
            EndRequest(asyncResult, out itemMetadata);
            return itemMetadata;
        }

        /// <summary>
        /// Same path as BeginGetSyncItem, but a PUT with an ItemSyncInfo body instead of a GET.
        /// </summary>
        public IAsyncResult BeginUpdateSyncItem(ulong folderId, ItemId itemId, ItemSyncInfo syncInfo, AsyncCallback callback, object state)
        {
            string path = BuildApiUrl(string.Format("sync/{0}/items/{1}", folderId, itemId), null);
            return BeginRequest<ItemSyncInfo, ItemMetadata>(
                "PUT", baseUriSecure, path, syncInfo, true, false, callback, state, false, Format.Binary);
        }

        public ItemMetadata EndUpdateSyncItem(IAsyncResult asyncResult)
        {
            ItemMetadata itemMetadata;
            EndRequest(asyncResult, out itemMetadata);
            return itemMetadata;
        }

        /// <summary>
        /// Addresses the item by escaped relative path rather than ItemId, and always sends
        /// subfolder. For example, "a b/c" in folder 3 gives
        /// "/api/v0/sync/3/items/a%20b/c?subfolder=False&amp;format=bin".
        /// </summary>
        public IAsyncResult BeginSaveTombstone(ulong folderId, string relativePath, bool subfolder, ItemSyncInfo syncInfo, AsyncCallback callback, object state)
        {
            var values = new NameValueCollection();
            values.Add("subfolder", subfolder.ToString());
            string safeRelativePath = EncodeFilePath(relativePath);

            string path = BuildApiUrl(string.Format("sync/{0}/items/{1}", folderId, safeRelativePath), values);
            return BeginRequest<ItemSyncInfo, ItemMetadata>(
                "POST", baseUriSecure, path, syncInfo, true, false, callback, state, false, Format.Binary);
        }

        public ItemMetadata EndSaveTombstone(IAsyncResult asyncResult)
        {
            ItemMetadata item;
            EndRequest(asyncResult, out item);

            return item;
        }

        /// <summary>
        /// Takes no arguments and sends no body; the file list comes back in binary format.
        /// </summary>
        public IAsyncResult BeginGetOptimisticRecoveryFiles(AsyncCallback callback, object state)
        {
            var path = BuildApiUrl("filerecovery/", null);
            return BeginRequest<Node, List<FileRecoveryResponse>>(
                "GET", baseUriSecure, path, null, true, false, callback, state, false, Format.Binary);
        }

        public List<FileRecoveryResponse> EndGetOptimisticRecoveryFiles(IAsyncResult asyncResult)
        {
            List<FileRecoveryResponse> files;
            EndRequest(asyncResult, out files);
            return files;
        }

        /// <summary>
        /// All three values go through ToQueryString escaping. folderId and finalBlock are plain
        /// ToString forms such as "42" and "True", and pathHash is whatever Util.ByteArrayToString
        /// returns.
        /// </summary>
        public IAsyncResult BeginInitiateOptimisticBlockRecovery(ulong blockId, ulong folderId, byte[] pathHash, bool finalBlock, AsyncCallback callback, object state)
        {
            var values = new NameValueCollection
            { 
                { "folderId", folderId.ToString() },
                { "pathHash", Util.ByteArrayToString(pathHash) },
                { "finalBlock", finalBlock.ToString() }
            };

            var path = BuildApiUrl(string.Format("filerecovery/block/{0}", blockId), values);
            return BeginRequest<FileBlock, BlockUploadResponse>(
                "POST", baseUriSecure, path, null, true, false, callback, state, false, Format.Binary);
        }

        public BlockUploadResponse EndInitiateOptimisticBlockRecovery(IAsyncResult asyncResult)
        {
            BlockUploadResponse recoveryPoint;
            EndRequest(asyncResult, out recoveryPoint);
            return recoveryPoint;
        }

        /// <summary>
        /// Builds the same three query values as BeginInitiateOptimisticBlockRecovery; the path
        /// fixes the placement segment at 0 and the BlockUploadResult is the body.
        /// </summary>
        public IAsyncResult BeginCommitOptimisticRecoveryBlock(ulong blockId, BlockUploadResult completeRequest, ulong folderId, byte[] pathHash, bool finalBlock, AsyncCallback callback, object state)
        {
            var values = new NameValueCollection
            { 
                { "folderId", folderId.ToString() },
                { "pathHash", Util.ByteArrayToString(pathHash) },
                { "finalBlock", finalBlock.ToString() }
            };

            var path = BuildApiUrl(string.Format("filerecovery/block/{0}/placement/0", blockId), values);
            return BeginRequest<BlockUploadResult>(
                "POST", baseUriSecure, path, completeRequest, true, false, callback, state, false, Format.Binary);
        }

        public void EndCommitOptimisticRecoveryBlock(IAsyncResult asyncResult)
        {
            EndRequest(asyncResult);
        }

        /// <summary>
        /// POST with no body that reads back a single BlockRecoveryResponse.
        /// </summary>
        public IAsyncResult BeginGetNextPessimisticRecoveryBlock(AsyncCallback callback, object state)
        {
            var path = BuildApiUrl("blockrecovery", null);
            return BeginRequest<object, BlockRecoveryResponse>(
                "POST", baseUriSecure, path, null, true, false, callback, state, false, Format.Binary);
        }

        public BlockRecoveryResponse EndGetNextPessimisticRecoveryBlock(IAsyncResult asyncResult)
        {
            BlockRecoveryResponse seedBlock;
            EndRequest(asyncResult, out seedBlock);
            return seedBlock;
        }

        public IAsyncResult BeginCommitPessimisticRecoveryBlock(ulong blockId, BlockUploadResult completeRequest, AsyncCallback callback, object state)
        {
            var path = BuildApiUrl(string.Format("blockrecovery/block/{0}/placement/0", blockId), null);
            return BeginRequest<BlockUploadResult>(
                "POST", baseUriSecure, path, completeRequest, true, false, callback, state, false, Format.Binary);
        }

        public void EndCommitPessimisticRecoveryBlock(IAsyncResult asyncResult)
        {
            EndRequest(asyncResult);
        }

        /// <summary>
        /// block must be non-null, because its LegacyBlockId is read to build the path before the
        /// request starts.
        /// </summary>
        public IAsyncResult BeginInitiateLegacySeededBlockImport(ImportLegacyBlockRequest block, AsyncCallback callback, object state)
        {
            string path = BuildApiUrl("seed/legacyblock/" + block.LegacyBlockId, null);
            return BeginRequest<ImportLegacyBlockRequest, List<BlockUploadResponse>>(
                "POST", baseUriSecure, path, block, true, false, callback, state, false, Format.Binary);
        }

        public IList<BlockUploadResponse> EndInitiateLegacySeededBlockImport(IAsyncResult asyncResult)
        {
            IList<BlockUploadResponse> response;
            EndRequest(asyncResult, out response);
            return response;
        }

        /// <summary>
        /// block must be non-null, because its FolderId is read to build the path; the whole
        /// request is also the body.
        /// </summary>
        public IAsyncResult BeginInitiateSeededBlockImport(ImportBlockRequest block, AsyncCallback callback, object state)
        {
            string path = BuildApiUrl("seed/folder/" + block.FolderId, null);
            return BeginRequest<ImportBlockRequest, BlockUploadResponse>(
                "POST", baseUriSecure, path, block, true, false, callback, state, false, Format.Binary);
        }

        public BlockUploadResponse EndInitiateSeededBlockImport(IAsyncResult asyncResult)
        {
            BlockUploadResponse response;
            EndRequest(asyncResult, out response);
            return response;
        }

        /// <summary>
        /// The commit token is sent in the query as decimal text, so 123456 becomes
        /// "blockCommitToken=123456".
        /// </summary>
        public IAsyncResult BeginCompleteSeededBlockImport(ulong blockId, ulong blockCommitToken, AsyncCallback callback, object state)
        {
            var values = new NameValueCollection()
            { 
                { "blockCommitToken", blockCommitToken.ToString() }
            };

            var path = BuildApiUrl("seed/block/" + blockId, values);
            return BeginRequest<Node>(
                "POST", baseUriSecure, path, null, true, false, callback, state, false, Format.Binary);
        }

        public void EndCompleteSeededBlockImport(IAsyncResult asyncResult)
        {
            EndRequest(asyncResult);
        }

        /// <summary>
        /// Legacy blocks are addressed by OverlayId and the response is a list, while
        /// BeginInitiateSeededBlockUpload addresses a ulong block and reads one
        /// BlockUploadResponse.
        /// </summary>
        public IAsyncResult BeginInitiateLegacySeededBlockUpload(OverlayId blockId, AsyncCallback callback, object state)
        {
            string path = BuildApiUrl("seedplacement/legacyblock/" + blockId, null);
            return BeginRequest<FileBlock, List<BlockUploadResponse>>(
                "POST", baseUriSecure, path, null, true, false, callback, state, false, Format.Binary);
        }

        public IList<BlockUploadResponse> EndInitiateLegacySeededBlockUpload(IAsyncResult asyncResult)
        {
            IList<BlockUploadResponse> response;
            EndRequest(asyncResult, out response);
            return response;
        }

        public IAsyncResult BeginInitiateSeededBlockUpload(ulong blockId, AsyncCallback callback, object state)
        {
            string path = BuildApiUrl("seedplacement/block/" + blockId, null);
            return BeginRequest<FileBlock, BlockUploadResponse>(
                "POST", baseUriSecure, path, null, true, false, callback, state, false, Format.Binary);
        }

        public BlockUploadResponse EndInitiateSeededBlockUpload(IAsyncResult asyncResult)
        {
            BlockUploadResponse response;
            EndRequest(asyncResult, out response);
            return response;
        }

        public IAsyncResult BeginCompleteSeededBlockUpload(ulong blockId, BlockUploadResult request, AsyncCallback callback, object state)
        {
            string path = BuildApiUrl("seedplacement/" + blockId, null);
            return BeginRequest<BlockUploadResult>(
                "POST", baseUriSecure, path, request, true, false, callback, state, false, Format.Binary);
        }

        public void EndCompleteSeededBlockUpload(IAsyncResult asyncResult)
        {
            EndRequest(asyncResult);
        }

        /// <summary>
        /// Root route with JSON format; the block id fills "/Block/{id}?format=bin".
        /// </summary>
        public IAsyncResult BeginGetBlock(OverlayId blockId, AsyncCallback callback, object state)
        {
            string path = BuildUrl(string.Format("/Block/{0}", blockId), null);
            return BeginRequest<Node, FileBlock>(
                "GET", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public FileBlock EndGetBlock(IAsyncResult asyncResult)
        {
            FileBlock block = null;
            EndRequest(asyncResult, out block);
            return block;
        }

        /// <summary>
        /// Same path as BeginGetBlock, as a PUT with the block as body.
        /// </summary>
        public IAsyncResult BeginPutBlock(OverlayId blockId, FileBlock block, AsyncCallback callback, object state)
        {
            string path = BuildUrl(string.Format("/Block/{0}", blockId), null);
            return BeginRequest<FileBlock>(
                "PUT", baseUriSecure, path, block, true, true, callback, state, false, Format.Json);
        }

        public FileBlock EndPutBlock(IAsyncResult asyncResult)
        {
            FileBlock block = null;
            EndRequest(asyncResult, out block);
            return block;
        }

        /// <summary>
        /// The full id list is one POST body; the results come back as a list of
        /// FragmentConfirmResult.
        /// </summary>
        public IAsyncResult BeginConfirmFragments(IList<FragmentId> fragIds, AsyncCallback callback, object state)
        {
            string path = BuildUrl("/Fragment/Confirm", null);
            return BeginRequest<IList<FragmentId>, List<FragmentConfirmResult>>(
                "POST", baseUriSecure, path, fragIds, true, true, callback, state, false, Format.Json);
        }

        public IList<FragmentConfirmResult> EndConfirmFragments(IAsyncResult asyncResult)
        {
            IList<FragmentConfirmResult> result = new FragmentConfirmResult[0];
            EndRequest(asyncResult, out result);
            return result;
        }

        public IAsyncResult BeginReconfirmFragments(IList<FragmentId> fragIds, AsyncCallback callback, object state)
        {
            string path = BuildUrl("/Fragment/Reconfirm", null);
            return BeginRequest<IList<FragmentId>, List<FragmentConfirmResult>>(
                "POST", baseUriSecure, path, fragIds, true, true, callback, state, false, Format.Json);
        }

        public IList<FragmentConfirmResult> EndReconfirmFragments(IAsyncResult asyncResult)
        {
            IList<FragmentConfirmResult> result = new FragmentConfirmResult[0];
            EndRequest(asyncResult, out result);
            return result;
        }

        /// <summary>
        /// Root route under /Blob; the report is the body and EndPutBcheckReport drops the
        /// response.
        /// </summary>
        public IAsyncResult BeginPutBcheckReport(BcheckReport bcheckReport, AsyncCallback callback, object state)
        {
            string path = BuildUrl("/Blob/Bcheck", null);
            return BeginRequest<BcheckReport>(
                "POST", baseUriSecure, path, bcheckReport, true, false, callback, state, false, Format.Json);
        }

        public void EndPutBcheckReport(IAsyncResult asyncResult)
        {
            BcheckReport bcheckReport;
            EndRequest(asyncResult, out bcheckReport);
        }

        /// <summary>
        /// A null relativePath is treated as empty, which addresses the folder root as
        /// "folder/{id}/metadata/" with a trailing slash.
        /// </summary>
        public IAsyncResult BeginGetItemMetadata(ulong folderId, string relativePath, bool includeBlocks,
            bool includeDeleted, bool includeContents, AsyncCallback callback, object state)
        {
            if (relativePath == null)
                relativePath = string.Empty;

            var values = new NameValueCollection();
            // Each flag is added only when true, so a false flag is simply absent; includeBlocks
            // alone gives "?includeBlocks=True&format=bin".
            if (includeBlocks)
                values.Add("includeBlocks", includeBlocks.ToString());

            if (includeDeleted)
                values.Add("includeDeleted", includeDeleted.ToString());

            if (includeContents)
                values.Add("includeContents", includeContents.ToString());

            string path = BuildApiUrl(string.Format("folder/{0}/metadata/{1}", folderId, EncodeFilePath(relativePath)), values);
            return BeginRequest<ItemMetadata, ItemMetadata>(
                "GET", baseUriSecure, path, null, true, false, callback, state, false, Format.Binary);
        }

        public ItemMetadata EndGetItemMetadata(IAsyncResult asyncResult)
        {
            ItemMetadata itemMetadata;
            EndRequest(asyncResult, out itemMetadata);
            return itemMetadata;
        }

        /// <summary>
        /// Calls BeginSearchItems with no callback or state and passes the result straight to
        /// EndSearchItems; the null relativePath selects the folder-wide search route.
        /// </summary>
        public GenericRestResponse<IList<ItemMetadata>> SearchFolder(ulong folderId, string query, int startIndex,
            int pageSize)
        {
            var asyncResult = BeginSearchItems(folderId, null, query, startIndex, pageSize, null, null);
            return EndSearchItems(asyncResult);
        }

        /// <summary>
        /// Like SearchFolder, but a non-empty relative path narrows the search to that path.
        /// </summary>
        public GenericRestResponse<IList<ItemMetadata>> SearchItems(ulong folderId, string relativePath, string query,
            int startIndex, int pageSize)
        {
            var asyncResult = BeginSearchItems(folderId, relativePath, query, startIndex, pageSize, null, null);
            return EndSearchItems(asyncResult);
        }

        public IAsyncResult BeginSearchItems(ulong folderId, string relativePath, string query, int startIndex,
            int pageSize, AsyncCallback callback, object state)
        {
            // query must be non-null, since ToQueryString escapes it with Uri.EscapeDataString,
            // which throws ArgumentNullException on null; startIndex and pageSize are sent as
            // decimal text.
            var values = new NameValueCollection();
            values.Add("q", query);
            values.Add("startIndex", startIndex.ToString());
            values.Add("pageSize", pageSize.ToString());

            string path;
            // A null or empty relativePath chooses "folder/{id}/search", otherwise the escaped
            // path is appended. Folder 9, path "docs", query "x", start 0 and size 20 give
            // "/api/v0/folder/9/search/docs?q=x&startIndex=0&pageSize=20&format=bin".
            if (!string.IsNullOrEmpty(relativePath))
            {
                path =
                    BuildApiUrl(
                        string.Format("folder/{0}/search/{1}", folderId, EncodeFilePath(relativePath)), values);
            }
            else
            {
                path = BuildApiUrl("folder/" + folderId + "/search", values);
            }

            return BeginRequest<object, GenericRestResponse<IList<ItemMetadata>>>(
                "GET", baseUriSecure, path, null, true, false, callback, state, false, Format.Binary);
        }

        public GenericRestResponse<IList<ItemMetadata>> EndSearchItems(IAsyncResult asyncResult)
        {
            GenericRestResponse<IList<ItemMetadata>> objs;
            EndRequest(asyncResult, out objs);
            return objs;
        }

        /// <summary>
        /// fileSize is sent only when it has a positive value; null, 0 or a negative size leaves it
        /// out.
        /// </summary>
        public IAsyncResult BeginInitiateFileUpload(ulong folderId, string relativePath, AsyncCallback callback,
            object state, long? fileSize = null)
        {
            var values = new NameValueCollection();
            if (fileSize.HasValue && fileSize.Value > 0)
                values.Add("fileSize", fileSize.Value.ToString());

            // The "uploads" subresource comes first in the query: folder 2, path "a.txt" and size
            // 10 give "/api/v0/folder/2/file/a.txt?uploads&fileSize=10&format=bin".
            string path = BuildApiUrl(string.Format("folder/{0}/file/{1}", folderId, EncodeFilePath(relativePath)),
                values, "uploads");
            return BeginRequest<object, FileUploadResponse>(
                "POST", baseUriSecure, path, null, true, false, callback, state, false, Format.Binary);
        }

        public FileUploadResponse EndInitiateFileUpload(IAsyncResult asyncResult)
        {
            FileUploadResponse response;
            EndRequest(asyncResult, out response);
            return response;
        }

        /// <summary>
        /// Addresses the upload by folderId and fileUploadId under "uploads"; the completion
        /// request is the body and the response is read as ItemMetadata.
        /// </summary>
        public IAsyncResult BeginCompleteFileUpload(ulong folderId, ulong fileUploadId, FileCompleteRequest complete, AsyncCallback callback, object state)
        {
            string path = BuildApiUrl(string.Format("folder/{0}/uploads/{1}", folderId, fileUploadId), null);
            return BeginRequest<FileCompleteRequest, ItemMetadata>(
                "POST", baseUriSecure, path, complete, true, false, callback, state, false, Format.Binary);
        }

        public ItemMetadata EndCompleteFileUpload(IAsyncResult asyncResult)
        {
            ItemMetadata metadata;
            EndRequest(asyncResult, out metadata);
            return metadata;
        }

        /// <summary>
        /// seeded is always sent, as True or False, and the FileBlock is the body.
        /// </summary>
        public IAsyncResult BeginInitiateFileBlockUpload(ulong folderId, ulong fileUploadId, FileBlock block, bool seeded, AsyncCallback callback, object state)
        {
            var values = new NameValueCollection
            { 
                { "seeded", seeded.ToString() }
            };

            string path = BuildApiUrl(string.Format("folder/{0}/uploads/{1}/blocks", folderId, fileUploadId), values);
            return BeginRequest<FileBlock, BlockUploadResponse>(
                "POST", baseUriSecure, path, block, true, false, callback, state, false, Format.Binary);
        }

        public BlockUploadResponse EndInitiateFileBlockUpload(IAsyncResult asyncResult)
        {
            BlockUploadResponse response;
            EndRequest(asyncResult, out response);
            return response;
        }

        /// <summary>
        /// The path nests the block under the upload as "folder/{f}/uploads/{u}/blocks/{b}"; no
        /// response value is read.
        /// </summary>
        public IAsyncResult BeginCompleteFileBlockUpload(ulong folderId, ulong fileUploadId, ulong blockId, BlockUploadResult complete, AsyncCallback callback, object state)
        {
            string path = BuildApiUrl(string.Format("folder/{0}/uploads/{1}/blocks/{2}", folderId, fileUploadId, blockId), null);
            return BeginRequest<BlockUploadResult>(
                "POST", baseUriSecure, path, complete, true, false, callback, state, false, Format.Binary);
        }

        public void EndCompleteFileBlockUpload(IAsyncResult asyncResult)
        {
            EndRequest(asyncResult);
        }

        public IAsyncResult BeginReportBlockDownloadResult(ulong folderId, ulong blockId, BlockDownloadResult complete, AsyncCallback callback, object state)
        {
            string path = BuildApiUrl(string.Format("folder/{0}/block/{1}/downloadresult", folderId, blockId), null);
            return BeginRequest<BlockDownloadResult>(
                "POST", baseUriSecure, path, complete, true, false, callback, state, false, Format.Binary);
        }

        public void EndReportBlockDownloadResult(IAsyncResult asyncResult)
        {
            EndRequest(asyncResult);
        }

        /// <summary>
        /// Null throws ArgumentNullException and the empty string throws ArgumentException, so a
        /// request with an empty file path never starts.
        /// </summary>
        public IAsyncResult BeginDeleteFile(ulong folderId, string relativePath, ItemSyncInfo syncInfo,
            AsyncCallback callback, object state)
        {
            if (relativePath == null)
                throw new ArgumentNullException();

            if (relativePath == string.Empty)
                throw new ArgumentException();

            // Defaults to a plain DELETE; it changes below only when a sync record is supplied.
            string method = "DELETE";
            var values = new NameValueCollection();

            // Sync mode?
            if (syncInfo != null)
            {
                // With a sync record the request becomes a POST carrying it as the body, plus
                // method=delete in the query, as in
                // "/api/v0/folder/5/file/x.txt?method=delete&format=bin". Without one it stays a
                // DELETE with no body.
                method = "POST";
                values.Add("method", "delete");
            }
            
            string path = BuildApiUrl(string.Format("folder/{0}/file/{1}", folderId, EncodeFilePath(relativePath)),
                values);
            return BeginRequest<ItemSyncInfo, ItemMetadata>(
                method, baseUriSecure, path, syncInfo, true, false, callback, state, false, Format.Binary);
        }

        public ItemMetadata EndDeleteFile(IAsyncResult asyncResult)
        {
            ItemMetadata metadata;
            EndRequest(asyncResult, out metadata);
            return metadata;
        }

        /// <summary>
        /// Same non-empty path rule as BeginDeleteFile; it PUTs to the subfolder route and passes
        /// syncInfo as the body even when it is null.
        /// </summary>
        public IAsyncResult BeginCreateSubFolder(ulong folderId, string relativePath, ItemSyncInfo syncInfo, AsyncCallback callback, object state)
        {
            if (relativePath == null)
                throw new ArgumentNullException();

            if (relativePath == string.Empty)
                throw new ArgumentException();

            var values = new NameValueCollection();
            string path = BuildApiUrl(string.Format("folder/{0}/subfolder/{1}", folderId, EncodeFilePath(relativePath)),
                values);
            return BeginRequest<ItemSyncInfo, ItemMetadata>(
                "PUT", baseUriSecure, path, syncInfo, true, false, callback, state, false, Format.Binary);
        }

        public ItemMetadata EndCreateSubFolder(IAsyncResult asyncResult)
        {
            ItemMetadata metadata;
            EndRequest(asyncResult, out metadata);
            return metadata;
        }

        public IAsyncResult BeginDeleteSubFolder(ulong folderId, string relativePath, bool recursive, ItemSyncInfo syncInfo, AsyncCallback callback, object state)
        {
            if (relativePath == null)
                throw new ArgumentNullException();

            if (relativePath == string.Empty)
                throw new ArgumentException();

            string method = "DELETE";
            var values = new NameValueCollection();

            // Sync mode?
            if (syncInfo != null)
            {
                // Same switch as BeginDeleteFile: a sync record turns the DELETE into a POST with
                // method=delete.
                method = "POST";
                values.Add("method", "delete");
            }

            // recursive is added only when true; false leaves it out rather than sending False.
            if (recursive)
                values.Add("recursive", recursive.ToString());

            string path = BuildApiUrl(string.Format("folder/{0}/subfolder/{1}", folderId, EncodeFilePath(relativePath)),
                values);
            return BeginRequest<ItemSyncInfo, ItemMetadata>(
                method, baseUriSecure, path, syncInfo, true, false, callback, state, false, Format.Binary);
        }

        public ItemMetadata EndDeleteSubFolder(IAsyncResult asyncResult)
        {
            ItemMetadata metadata;
            EndRequest(asyncResult, out metadata);
            return metadata;
        }

        public IAsyncResult BeginCopyFile(ulong folderId, string sourceRelativePath, string targetRelativePath,
            AsyncCallback callback, object state)
        {
            if (sourceRelativePath == null || targetRelativePath == null)
                throw new ArgumentNullException();

            if (string.IsNullOrEmpty(sourceRelativePath) || string.IsNullOrEmpty(targetRelativePath))
                throw new ArgumentException();

            var values = new NameValueCollection();
            List<string> escapedAlreadyValues = new List<string>();
            // The source path is escaped here and its key listed as already escaped, so
            // ToQueryString keeps the slashes. "a b/c.txt" is sent as "a%20b/c.txt" rather than
            // being escaped again to "a%2520b%2Fc.txt".
            values.Add("copy_source", EncodeFilePath(sourceRelativePath));
            escapedAlreadyValues.Add("copy_source");
            // The target is the path segment and the source is a query value, on a PUT with no
            // body.
            string path = BuildApiUrl(string.Format("folder/{0}/file/{1}", folderId, EncodeFilePath(targetRelativePath)),
                values, null, escapedAlreadyValues);
            return BeginRequest<object, ItemMetadata>(
                "PUT", baseUriSecure, path, null, true, false, callback, state, false, Format.Binary);
        }

        public ItemMetadata EndCopyFile(IAsyncResult asyncResult)
        {
            ItemMetadata metadata;
            EndRequest(asyncResult, out metadata);
            return metadata;
        }

        public IAsyncResult BeginMoveFile(ulong folderId, string sourceRelativePath, string targetRelativePath,
            AsyncCallback callback, object state)
        {
            if (sourceRelativePath == null || targetRelativePath == null)
                throw new ArgumentNullException();

            if (string.IsNullOrEmpty(sourceRelativePath) || string.IsNullOrEmpty(targetRelativePath))
                throw new ArgumentException();

            var values = new NameValueCollection();
            List<string> escapedAlreadyValues = new List<string>();
            // Same escaping rule as BeginCopyFile, under the key move_source.
            values.Add("move_source", EncodeFilePath(sourceRelativePath));
            escapedAlreadyValues.Add("move_source");
            string path = BuildApiUrl(string.Format("folder/{0}/file/{1}", folderId, EncodeFilePath(targetRelativePath)),
                values, null, escapedAlreadyValues);
            return BeginRequest<object, ItemMetadata>(
                "PUT", baseUriSecure, path, null, true, false, callback, state, false, Format.Binary);
        }

        public ItemMetadata EndMoveFile(IAsyncResult asyncResult)
        {
            ItemMetadata metadata;
            EndRequest(asyncResult, out metadata);
            return metadata;
        }

        /// <summary>
        /// A null organization is rejected; the organization is POSTed to the "/Organization" root.
        /// </summary>
        public IAsyncResult BeginCreateOrganization(Organization organization, AsyncCallback callback, object state)
        {
            if (organization == null)
                throw new ArgumentNullException("organization");

            string path = BuildUrl("/Organization", null);
            return BeginRequest<Organization, Organization>(
                "POST", baseUriSecure, path, organization, false, false, callback, state, false, Format.Json);
        }

        /// <summary>
        /// Refuses an id equal to the default OverlayId; the id fills "/User/{id}/Get", and the
        /// result is read by the shared EndRetrieveUser.
        /// </summary>
        public IAsyncResult BeginRetrieveUser(OverlayId userId, AsyncCallback callback, object state)
        {
            if (userId == default(OverlayId))
                throw new ArgumentException("A valid user id is required..", "userId");

            string path = BuildUrl(string.Format("/User/{0}/Get", userId), null);
            return BeginRequest<User, User>(
                "GET", baseUriSecure, path, null, false, false, callback, state, false, Format.Json);
        }

        /// <summary>
        /// Pairs with BeginCreateOrganization, not with the user call placed between them.
        /// </summary>
        public Organization EndCreateOrganization(IAsyncResult asyncResult)
        {
            Organization result;
            EndRequest(asyncResult, out result);

            return result;
        }

        /// <summary>
        /// Lists organizations through the /ServiceProvider route; string.Format with no arguments
        /// returns the literal unchanged.
        /// </summary>
        public IAsyncResult BeginListOrganizations(AsyncCallback callback, object state)
        {
            string path = BuildUrl(string.Format("/ServiceProvider"), null);
            return BeginRequest<Organization, List<Organization>>(
                "GET", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public IEnumerable<Organization> EndListOrganizations(IAsyncResult asyncResult)
        {
            List<Organization> operationResult;
            EndRequest(asyncResult, out operationResult);

            return operationResult;
        }

        public IAsyncResult BeginChangeOrganizationPassword(string currentPassword, string newPassword,
          string confirmPassword, AsyncCallback callback, object state)
        {
            // Each password is null-coalesced to empty and then escaped, so "a&b" becomes "a%26b"
            // and an ampersand cannot split the query.
            string path = BuildUrl("/Organization/DoChangePassword", string.Format("currentPassword={0}&newPassword={1}&confirmPassword={2}", Uri.EscapeDataString(currentPassword ?? string.Empty), Uri.EscapeDataString(newPassword ?? string.Empty), Uri.EscapeDataString(confirmPassword ?? string.Empty)));
            return BeginRequest<Organization, Organization>(
                "POST", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public Organization EndChangeOrganizationPassword(IAsyncResult asyncResult)
        {
            Organization result;
            EndRequest(asyncResult, out result);

            return result;
        }

        public IAsyncResult BeginResetOrganizationPassword(string email, AsyncCallback callback, object state)
        {
            // A null email becomes an empty value; any other address is escaped before it goes
            // into the query.
            string path = BuildUrl("/Organization/DoResetAndRetrievePassword", string.Format("email={0}", Uri.EscapeDataString(email ?? string.Empty)));
            return BeginRequest<Organization, Organization>(
                "POST", baseUriSecure, path, null, false, false, callback, state, false, Format.Json);
        }

        public Organization EndResetOrganizationPassword(IAsyncResult asyncResult)
        {
            Organization result;
            EndRequest(asyncResult, out result);

            return result;
        }

        public IAsyncResult BeginConfirmOrganization(OverlayId managerOrganizationId, AsyncCallback callback,
            object state)
        {
            // The id goes into the query unescaped as "id=...".
            string path = BuildUrl("/Organization/Confirm", string.Format("id={0}", managerOrganizationId));
            return BeginRequest<Organization, Organization>(
                "POST", baseUriSecure, path, null, false, false, callback, state, false, Format.Json);
        }

        public Organization EndConfirmOrganization(IAsyncResult asyncResult)
        {
            Organization org;
            EndRequest(asyncResult, out org);

            return org;
        }

        /// <summary>
        /// id selects the path and organization is the body; nothing here checks that they match.
        /// </summary>
        public IAsyncResult BeginUpdateBilling(OverlayId id, Organization organization, AsyncCallback callback,
            object state)
        {
            string path = BuildUrl(string.Format("/Organization/{0}/UpdateBilling", id), null);
            return BeginRequest<Organization, Organization>(
                "POST", baseUriSecure, path, organization, true, false, callback, state, false, Format.Json);
        }

        public Organization EndUpdateBilling(IAsyncResult asyncResult)
        {
            Organization result;
            EndRequest(asyncResult, out result);

            return result;
        }

        /// <summary>
        /// One of the two requests sent to baseUriHttp rather than the secure base.
        /// </summary>
        public IAsyncResult BeginAcceptReferral(OverlayId id, OverlayId referralId, AsyncCallback callback, object state)
        {
            string path = BuildUrl(string.Format("/Organization/{0}/AcceptReferral", id), string.Format("referralid={0}", referralId));
            return BeginRequest<Organization, Organization>(
                "GET", baseUriHttp, path, null, false, false, callback, state, false, Format.Json);
        }

        public void EndAcceptReferral(IAsyncResult asyncResult)
        {
            Organization result;
            EndRequest(asyncResult, out result);
        }

        /// <summary>
        /// Overload by e-mail: the address is appended to "/User/" without escaping, and
        /// EndRetrieveUser reads the result as for the id overload.
        /// </summary>
        public IAsyncResult BeginRetrieveUser(string email, AsyncCallback callback, object state)
        {
            string path = BuildUrl("/User/" + email, null);
            return BeginRequest<User, User>(
                "GET", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public User EndRetrieveUser(IAsyncResult asyncResult)
        {
            User user;
            EndRequest(asyncResult, out user);
            return user;
        }

        public IAsyncResult BeginRetrieveUserUnauthenticated(string email, AsyncCallback callback, object state)
        {
            string path = BuildUrl(string.Format("/User/{0}/RetrieveUnauthenticated", email), null);
            return BeginRequest<User, User>(
                "GET", baseUriSecure, path, null, false, false, callback, state, false, Format.Json);
        }

        public User EndRetrieveUserUnauthenticated(IAsyncResult asyncResult)
        {
            User user;
            EndRequest(asyncResult, out user);

            return user;
        }

        /// <summary>
        /// user must be non-null, since its Email builds the path; the whole user is also sent as
        /// the body.
        /// </summary>
        public IAsyncResult BeginActivateUser(User user, AsyncCallback callback, object state)
        {
            string path = BuildUrl(string.Format("/User/{0}/Activate", user.Email), null);
            return BeginRequest<User, User>(
                "POST", baseUriSecure, path, user, false, false, callback, state, false, Format.Json);
        }

        public User EndActivateUser(IAsyncResult asyncResult)
        {
            User user;
            EndRequest(asyncResult, out user);

            return user;
        }

        /// <summary>
        /// Changes user state with a GET, the same as BeginEnableUser.
        /// </summary>
        public IAsyncResult BeginDisableUser(string email, AsyncCallback callback, object state)
        {
            string path = BuildUrl(string.Format("/User/{0}/Disable", email), null);
            return BeginRequest<User, User>(
                "GET", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public User EndDisableUser(IAsyncResult asyncResult)
        {
            User user;
            EndRequest(asyncResult, out user);

            return user;
        }

        public IAsyncResult BeginEnableUser(string email, AsyncCallback callback, object state)
        {
            string path = BuildUrl(string.Format("/User/{0}/Enable", email), null);
            return BeginRequest<User, User>(
                "GET", baseUriSecure, path, null, true, false, callback, state, false, Format.Json);
        }

        public User EndEnableUser(IAsyncResult asyncResult)
        {
            User user;
            EndRequest(asyncResult, out user);

            return user;
        }

        /// <summary>
        /// Registered with the base class in the constructor; builds a durable Session from
        /// UserName, Password and ClientVersion. It is the only call here that passes true as the
        /// ninth BeginRequest argument.
        /// </summary>
        public IAsyncResult BeginLogin(AsyncCallback callback, object state)
        {
            string path = BuildUrl("/Session", null);
            Session session = new Session
            {
                Email = UserName,
                Password = Password,
                Durable = true,
                Version = ClientVersion.ToString()
            };

            return BeginRequest<Session, Session>(
                "POST", baseUriSecure, path, session, false, false, callback, state, true, Format.Json);
        }

        /// <summary>
        /// Reads the Session response and discards it; nothing from it is stored on this instance.
        /// </summary>
        public void EndLogin(IAsyncResult asyncResult)
        {
            Session session;
            EndRequest(asyncResult, out session);
        }

        /// <summary>
        /// Deletes the session named by UserName; on a cookie-built client UserName is null and the
        /// path becomes "/Session/?format=bin".
        /// </summary>
        public IAsyncResult BeginLogout(AsyncCallback callback, object state)
        {
            string path = BuildUrl("/Session/" + UserName, null);
            return BeginRequest<Session, Session>(
                "DELETE", baseUriSecure, path, null, false, false, callback, state, false, Format.Json);
        }

        public void EndLogout(IAsyncResult asyncResult)
        {
            Session session;
            EndRequest(asyncResult, out session);
        }

        /// <summary>
        /// Sent to baseUriHttp, the only plain-HTTP route besides BeginAcceptReferral.
        /// </summary>
        public IAsyncResult BeginEcho(AsyncCallback callback, object state)
        {
            string path = BuildUrl("/Echo", null);
            return BeginRequest<EchoResult, EchoResult>(
                "GET", baseUriHttp, path, null, false, false, callback, state, false, Format.Json);
        }

        public EchoResult EndEcho(IAsyncResult asyncResult)
        {
            EchoResult echoResult;
            EndRequest(asyncResult, out echoResult);
            return echoResult;
        }

        /// <summary>
        /// Static, so one subscription receives errors from every CloudControlClient in the
        /// process, and the sender is always null.
        /// </summary>
        public static event EventHandler<CloudControlErrorEventArgs> ErrorThrown;
        public static event EventHandler<CloudControlErrorEventArgs> AuthenticationFailure;

        /// <summary>
        /// Copies the delegate to a local first, so a handler removed between the check and the
        /// call cannot cause a null invocation.
        /// </summary>
        private static void OnErrorThrown(RestfulException ex)
        {
            var eh = ErrorThrown;
            if (eh != null)
                eh(null, new CloudControlErrorEventArgs(ex));
        }

        /// <summary>
        /// Same pattern as OnErrorThrown, raising AuthenticationFailure instead.
        /// </summary>
        private static void OnAuthenticationFailure(RestfulException ex)
        {
            var eh = AuthenticationFailure;
            if (eh != null)
                eh(null, new CloudControlErrorEventArgs(ex));
        }

        /// <summary>
        /// Builds "/api/v0/" + path + "?", then the optional subresource and the query. format=bin
        /// is added to the caller's own collection after its other keys, so a collection passed
        /// twice would hold "bin,bin".
        /// </summary>
        private static string BuildApiUrl(string path, NameValueCollection values, string subresource = null, List<string> valuesAlreadyEscaped = null)
        {
            // A null or empty path is returned as is, with no prefix or query.
            if (string.IsNullOrEmpty(path))
                return path;

            const string baseApiPath = "/api/v0/";
            if (values == null)
                values = new NameValueCollection();

            values.Add("format", "bin");

            if (subresource == null)
                return baseApiPath + path + "?" + ToQueryString(values, valuesAlreadyEscaped);

            // The subresource comes before the pairs: "folder/2/file/a.txt" with "uploads" and no
            // other values gives "/api/v0/folder/2/file/a.txt?uploads&format=bin".
            return baseApiPath + path + "?" + subresource + "&" + ToQueryString(values, valuesAlreadyEscaped);
        }

        /// <summary>
        /// Root-route builder that always appends format=bin, then any query already formatted by
        /// the caller: "/Node" with "x=1" gives "/Node?format=bin&amp;x=1". The query is used
        /// verbatim, so callers must escape their own values.
        /// </summary>
        private static string BuildUrl(string path, string query)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            if (string.IsNullOrEmpty(query))
                return path + "?format=bin";

            return path + "?format=bin&" + query;
        }

        /// <summary>
        /// Percent-encodes every reserved character, then turns %2F back into '/', so "docs/a
        /// b#1.txt" becomes "docs/a%20b%231.txt"; null and empty both give an empty string.
        /// </summary>
        private static string EncodeFilePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            var escapedPath = Uri.EscapeDataString(path);

            return escapedPath.Replace("%2F", "/");
        }

        /// <summary>
        /// Joins pairs with '&amp;' in key insertion order, leaving keys unescaped and escaping
        /// values unless their key is listed in valuesAlreadyEscaped. A key added twice yields one
        /// pair with comma-joined values, and an empty collection yields an empty string.
        /// </summary>
        private static string ToQueryString(NameValueCollection nvc, List<string> valuesAlreadyEscaped = null)
        {
            return string.Join("&", nvc.AllKeys.Select(k => string.Format("{0}={1}", k, valuesAlreadyEscaped != null && valuesAlreadyEscaped.Contains(k) ? nvc[k] : Uri.EscapeDataString(nvc[k]))).ToArray());
        }

        /// <summary>
        /// Maps each model type to its serializer on the base class; later Begin/End calls rely on
        /// these being in place, which is why the constructor runs this last.
        /// </summary>
        private void InitilizeSerializersAndConverters()
        {
            AddTypeSerializer(typeof(Session), new SessionSerializer());
            AddTypeSerializer(typeof(Organization), new OrganizationSerializer());
            AddTypeSerializer(typeof(User), new UserSerializer());
            AddTypeSerializer(typeof(Node), new NodeSerializer());
            AddTypeSerializer(typeof(NodeRestoreResult), new NodeRestoreResultSerializer());
            AddTypeSerializer(typeof(SyncNode), new SyncNodeSerializer());
            AddTypeSerializer(typeof(StorageNode), new StorageNodeSerializer());
            AddTypeSerializer(typeof(Customer), new CustomerSerializer());
            AddTypeSerializer(typeof(BcheckReport), new BcheckReportSerializer());
            AddTypeSerializer(typeof(NodeTask), new NodeTaskSerializer());
            AddTypeSerializer(typeof(EchoResult), new EchoResultSerializer());
            AddTypeSerializer(typeof(NodeConnectivityTestResult), new NodeConnectivityTestResultSerializer());
            AddTypeSerializer(typeof(SyncNode), new SyncNodeSerializer());
            AddTypeSerializer(typeof(StorageNode), new StorageNodeSerializer());
            AddTypeSerializer(typeof(ThrottleConstants), new ThrottleConstantsSerializer());
            AddTypeSerializer(typeof(ThrottleRates), new ThrottleRatesSerializer());
            AddTypeSerializer(typeof(CollectLogRequest), new CollectLogRequestSerializer());
            AddTypeSerializer(typeof(CollectLogResponse), new CollectLogResponseSerializer());
            AddTypeSerializer(typeof(FragmentId), new FragmentIdSerializer());
            AddTypeSerializer(typeof(FragmentConfirmResult), new FragmentConfirmResultSerializer());
            AddTypeSerializer(typeof(Alert), new AlertSerializer());
            AddTypeSerializer(typeof(ContributionMetrics), new ContributionMetricsSerializer());

            // Registered as a JSON converter, separately from the per-type serializers above.
            AddJsonConverter(new OverlayIdConverter());

        }
    }
}
