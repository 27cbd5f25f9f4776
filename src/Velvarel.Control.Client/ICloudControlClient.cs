/*
 * Declares the client for the cloud control service as Begin/End pairs in the asynchronous
 * programming model. A Begin method starts a request and returns an IAsyncResult. The matching End
 * method takes that result and yields the typed response or nothing. The calls cover folders and
 * the items inside them, file and block uploads, optimistic and pessimistic recovery, seeded block
 * import and upload, and sync parameters and changes. They also cover storage-node blocks and
 * fragments, and the management of nodes, users, organizations, customers and alerts. Most folder
 * and item calls name a folder by a ulong id, while node, organization and storage-node calls use
 * OverlayId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Velvarel.Core.Rest;
using Velvarel.Core;
using Velvarel.Control.Client.Model;
using Velvarel.Control.Client.Pipeline;
using Velvarel.Core.Synchronization;

namespace Velvarel.Control.Client
{
    /// <summary>
    /// Extends IRestfulClient, so any implementation carries that interface's members as well as
    /// the calls below.
    /// </summary>
    public interface ICloudControlClient : IRestfulClient
    {

        /// <summary>
        /// Read-only through this interface, so pointing at another root address takes another
        /// client instance.
        /// </summary>
        Uri BaseUri { get; }
        string UserName { get; } // cached in library for recovery

        #region /v1/folders
        /// <summary>
        /// Every call in this region takes a nullable nodeId, so a caller may leave the node out.
        /// EndListFolders returns the folders as an IList.
        /// </summary>
        IAsyncResult BeginListFolders(OverlayId? nodeId, AsyncCallback callback, object state);
        IList<Folder> EndListFolders(IAsyncResult asyncResult);

        IAsyncResult BeginCreateFolder(Folder folder, OverlayId? nodeId, AsyncCallback callback, object state);
        Folder EndCreateFolder(IAsyncResult asyncResult);

        /// <summary>
        /// The Folder to update is passed under the name fileSystem. End returns a Folder, so
        /// callers should read the result from End.
        /// </summary>
        IAsyncResult BeginUpdateFolder(Folder fileSystem, OverlayId? nodeId, AsyncCallback callback, object state);
        Folder EndUpdateFolder(IAsyncResult asyncResult);

        IAsyncResult BeginRetrieveFolder(ulong folderId, OverlayId? nodeId, AsyncCallback callback, object state);
        Folder EndRetrieveFolder(IAsyncResult asyncResult);

        /// <summary>
        /// Unlike the other folder calls, this one names the folder by an OverlayId. Its End
        /// returns a ulong, the same type every other folder and item call takes as folderId.
        /// </summary>
        IAsyncResult BeginRetrieveLegacyFolder(OverlayId folderId, OverlayId? nodeId, AsyncCallback callback, object state);
        ulong EndRetrieveLegacyFolder(IAsyncResult asyncResult);

        IAsyncResult BeginDeleteFolder(ulong folderId, OverlayId? nodeId, AsyncCallback callback, object state);
        void EndDeleteFolder(IAsyncResult asyncResult);
        #endregion

        #region /v1/folders/files
        /// <summary>
        /// An item is addressed by the pair of folderId and relativePath, the pair most calls in
        /// this region use. The three bool flags are passed with the request alongside that pair.
        /// </summary>
        IAsyncResult BeginGetItemMetadata(ulong folderId, string relativePath, bool includeBlocks, bool includeDeleted, bool includeContents, AsyncCallback callback, object state);
        ItemMetadata EndGetItemMetadata(IAsyncResult asyncResult);

        /// <summary>
        /// Paged search: startIndex and pageSize together ask for one window of matches. End wraps
        /// that page in GenericRestResponse rather than returning the bare list.
        /// </summary>
        IAsyncResult BeginSearchItems(ulong folderId, string relativePath, string query, int startIndex, int pageSize, AsyncCallback callback, object state);
        GenericRestResponse<IList<ItemMetadata>> EndSearchItems(IAsyncResult asyncResult);

        /// <summary>
        /// The optional fileSize sits after callback and state. C# takes a default value from the
        /// declaration seen at compile time, so a caller going through this interface who omits it
        /// passes null, whatever default an implementation declares.
        /// </summary>
        IAsyncResult BeginInitiateFileUpload(ulong folderId, string relativePath, AsyncCallback callback, object state, long? fileSize = null);
        FileUploadResponse EndInitiateFileUpload(IAsyncResult asyncResult);

        /// <summary>
        /// Completing an upload needs the same fileUploadId that the block calls below carry, which
        /// ties the blocks and the completion to one upload. End returns the item's ItemMetadata.
        /// </summary>
        IAsyncResult BeginCompleteFileUpload(ulong folderId, ulong fileUploadId, FileCompleteRequest complete, AsyncCallback callback, object state);
        ItemMetadata EndCompleteFileUpload(IAsyncResult asyncResult);

        /// <summary>
        /// This call returns a BlockUploadResponse. BeginCompleteFileBlockUpload, named to match
        /// it, then identifies the block by a ulong blockId and reports a BlockUploadResult for the
        /// same folder and upload.
        /// </summary>
        IAsyncResult BeginInitiateFileBlockUpload(ulong folderId, ulong fileUploadId, FileBlock block, bool seeded, AsyncCallback callback, object state);
        BlockUploadResponse EndInitiateFileBlockUpload(IAsyncResult asyncResult);

        IAsyncResult BeginCompleteFileBlockUpload(ulong folderId, ulong fileUploadId, ulong blockId, BlockUploadResult complete, AsyncCallback callback, object state);
        void EndCompleteFileBlockUpload(IAsyncResult asyncResult);

        /// <summary>
        /// A download outcome is reported with only folderId and blockId, with no path or upload
        /// id.
        /// </summary>
        IAsyncResult BeginReportBlockDownloadResult(ulong folderId, ulong blockId, BlockDownloadResult complete, AsyncCallback callback, object state);
        void EndReportBlockDownloadResult(IAsyncResult asyncResult);

        /// <summary>
        /// Delete, create-subfolder and delete-subfolder each send an ItemSyncInfo with the path.
        /// Every one of their End methods returns ItemMetadata, the delete calls included.
        /// </summary>
        IAsyncResult BeginDeleteFile(ulong folderId, string relativePath, ItemSyncInfo syncInfo, AsyncCallback callback, object state);
        ItemMetadata EndDeleteFile(IAsyncResult asyncResult);

        /// <summary>
        /// Copy and move take a source and a target path within one folderId, so a transfer between
        /// two folders cannot be expressed through these signatures.
        /// </summary>
        IAsyncResult BeginCopyFile(ulong folderId, string sourceRelativePath, string targetRelativePath, AsyncCallback callback, object state);
        ItemMetadata EndCopyFile(IAsyncResult asyncResult);

        IAsyncResult BeginMoveFile(ulong folderId, string sourceRelativePath, string targetRelativePath, AsyncCallback callback, object state);
        ItemMetadata EndMoveFile(IAsyncResult asyncResult);

        IAsyncResult BeginCreateSubFolder(ulong folderId, string relativePath, ItemSyncInfo syncInfo, AsyncCallback callback, object state);
        ItemMetadata EndCreateSubFolder(IAsyncResult asyncResult);

        IAsyncResult BeginDeleteSubFolder(ulong folderId, string relativePath, bool recursive, ItemSyncInfo syncInfo, AsyncCallback callback, object state);
        ItemMetadata EndDeleteSubFolder(IAsyncResult asyncResult);
        #endregion

        #region Recovery
        /// <summary>
        /// Optimistic recovery starts from a list of FileRecoveryResponse items. Its initiate and
        /// commit calls both take blockId, folderId, a pathHash byte array and finalBlock, and
        /// commit also carries the BlockUploadResult.
        /// </summary>
        IAsyncResult BeginGetOptimisticRecoveryFiles(AsyncCallback callback, object state);
        List<FileRecoveryResponse> EndGetOptimisticRecoveryFiles(IAsyncResult asyncResult);

        IAsyncResult BeginInitiateOptimisticBlockRecovery(ulong blockId, ulong folderId, byte[] pathHash, bool finalBlock, AsyncCallback callback, object state);
        BlockUploadResponse EndInitiateOptimisticBlockRecovery(IAsyncResult asyncResult);

        IAsyncResult BeginCommitOptimisticRecoveryBlock(ulong blockId, BlockUploadResult completeRequest, ulong folderId, byte[] pathHash, bool finalBlock, AsyncCallback callback, object state);
        void EndCommitOptimisticRecoveryBlock(IAsyncResult asyncResult);

        /// <summary>
        /// Pessimistic recovery takes no folder or path. End returns a BlockRecoveryResponse, and
        /// the commit below needs only blockId and a BlockUploadResult.
        /// </summary>
        IAsyncResult BeginGetNextPessimisticRecoveryBlock(AsyncCallback callback, object state);
        BlockRecoveryResponse EndGetNextPessimisticRecoveryBlock(IAsyncResult asyncResult);

        IAsyncResult BeginCommitPessimisticRecoveryBlock(ulong blockId, BlockUploadResult completeRequest, AsyncCallback callback, object state);
        void EndCommitPessimisticRecoveryBlock(IAsyncResult asyncResult);
        #endregion

        #region /v1/blocks
        /// <summary>
        /// Both legacy calls return an IList of BlockUploadResponse, and the legacy upload names
        /// its block by OverlayId. Their non-legacy counterparts take a ulong id or an
        /// ImportBlockRequest and return a single response.
        /// </summary>
        IAsyncResult BeginInitiateLegacySeededBlockImport(ImportLegacyBlockRequest block, AsyncCallback callback, object state);
        IList<BlockUploadResponse> EndInitiateLegacySeededBlockImport(IAsyncResult asyncResult);

        IAsyncResult BeginInitiateSeededBlockImport(ImportBlockRequest block, AsyncCallback callback, object state);
        BlockUploadResponse EndInitiateSeededBlockImport(IAsyncResult asyncResult);

        /// <summary>
        /// An import is completed with blockId and a ulong blockCommitToken. The seeded upload
        /// completion below sends a BlockUploadResult instead.
        /// </summary>
        IAsyncResult BeginCompleteSeededBlockImport(ulong blockId, ulong blockCommitToken, AsyncCallback callback, object state);
        void EndCompleteSeededBlockImport(IAsyncResult asyncResult);

        IAsyncResult BeginInitiateLegacySeededBlockUpload(OverlayId blockId, AsyncCallback callback, object state);
        IList<BlockUploadResponse> EndInitiateLegacySeededBlockUpload(IAsyncResult asyncResult);

        IAsyncResult BeginInitiateSeededBlockUpload(ulong blockId, AsyncCallback callback, object state);
        BlockUploadResponse EndInitiateSeededBlockUpload(IAsyncResult asyncResult);

        IAsyncResult BeginCompleteSeededBlockUpload(ulong blockId, BlockUploadResult complete, AsyncCallback callback, object state);
        void EndCompleteSeededBlockUpload(IAsyncResult asyncResult);
        #endregion

        #region /v1/syncparams
        /// <summary>
        /// Sync parameters are fetched per folder by its ulong id, with no path.
        /// </summary>
        IAsyncResult BeginGetSyncParameters(ulong folderId, AsyncCallback callback, object state);
        SyncParameters EndGetSyncParameters(IAsyncResult asyncResult);

        /// <summary>
        /// The Client.Model qualification binds both parameter and result types to the client model
        /// namespace, whatever the other imported namespaces such as Velvarel.Core.Synchronization
        /// declare.
        /// </summary>
        IAsyncResult BeginGetChanges(ulong folderId, Client.Model.GetChangesParameters getChangesParams, AsyncCallback callback, object state);
        Client.Model.GetChangesResult EndGetChanges(IAsyncResult asyncResult);

        /// <summary>
        /// Both this call and ReportSyncSessionMetrics return void from End, so there is no result
        /// object to inspect.
        /// </summary>
        IAsyncResult BeginApplyBatchSummary(ulong folderId, SyncSummary batchSummary, AsyncCallback callback, object state);
        void EndApplyBatchSummary(IAsyncResult asyncResult);

        IAsyncResult BeginReportSyncSessionMetrics(ulong folderId, SyncSessionMetrics syncSessionMetrics, AsyncCallback callback, object state);
        void EndReportSyncSessionMetrics(IAsyncResult asyncResult);

        /// <summary>
        /// Get and update address an item by ItemId instead of by relative path. The update sends
        /// an ItemSyncInfo, and both End methods return ItemMetadata.
        /// </summary>
        IAsyncResult BeginGetSyncItem(ulong folderId, ItemId itemId, AsyncCallback callback, object state);
        ItemMetadata EndGetSyncItem(IAsyncResult asyncResult);

        IAsyncResult BeginUpdateSyncItem(ulong folderId, ItemId itemId, ItemSyncInfo syncInfo, AsyncCallback callback, object state);
        ItemMetadata EndUpdateSyncItem(IAsyncResult asyncResult);

        /// <summary>
        /// The bool subfolder is sent with relativePath and ItemSyncInfo, and End returns the
        /// item's ItemMetadata.
        /// </summary>
        IAsyncResult BeginSaveTombstone(ulong folderId, string relativePath, bool subfolder, ItemSyncInfo syncInfo, AsyncCallback callback, object state);
        ItemMetadata EndSaveTombstone(IAsyncResult asyncResult);
        #endregion

        #region /v1/storagenode
        /// <summary>
        /// Storage-node block calls key blocks by OverlayId, not by the ulong ids used above.
        /// PutBlock's End returns a FileBlock, so callers should read the stored block from End.
        /// </summary>
        IAsyncResult BeginPutBlock(OverlayId blockId, FileBlock block, AsyncCallback callback, object state);
        FileBlock EndPutBlock(IAsyncResult asyncResult);

        IAsyncResult BeginGetBlock(OverlayId blockId, AsyncCallback callback, object state);
        FileBlock EndGetBlock(IAsyncResult asyncResult);

        /// <summary>
        /// Confirm and reconfirm take the same kind of fragment id list, and each End returns an
        /// IList of FragmentConfirmResult.
        /// </summary>
        IAsyncResult BeginConfirmFragments(IList<FragmentId> fragIds, AsyncCallback callback, object state);
        IList<FragmentConfirmResult> EndConfirmFragments(IAsyncResult asyncResult);

        IAsyncResult BeginReconfirmFragments(IList<FragmentId> fragIds, AsyncCallback callback, object state);
        IList<FragmentConfirmResult> EndReconfirmFragments(IAsyncResult asyncResult);
        #endregion

        IAsyncResult BeginAcceptReferral(OverlayId id, OverlayId referralId, AsyncCallback callback, object state);
        void EndAcceptReferral(IAsyncResult asyncResult);

        IAsyncResult BeginActivateUser(User user, AsyncCallback callback, object state);
        User EndActivateUser(IAsyncResult asyncResult);

        /// <summary>
        /// All three password strings travel in one call. End returns the Organization rather than
        /// a success flag.
        /// </summary>
        IAsyncResult BeginChangeOrganizationPassword(string currentPassword, string newPassword, string confirmPassword, AsyncCallback callback, object state);
        Organization EndChangeOrganizationPassword(IAsyncResult asyncResult);

        IAsyncResult BeginConfirmOrganization(OverlayId managerOrganizationId, AsyncCallback callback, object state);
        Organization EndConfirmOrganization(IAsyncResult asyncResult);

        /// <summary>
        /// Alerts are created in one batch from a List. They are deleted by objectId plus dedupId
        /// and listed by objectId alone.
        /// </summary>
        IAsyncResult BeginCreateAlerts(List<Alert> alerts, AsyncCallback callback, object state);
        void EndCreateAlerts(IAsyncResult asyncResult);

        IAsyncResult BeginCreateCustomer(Customer customer, AsyncCallback callback, object state);
        Customer EndCreateCustomer(IAsyncResult asyncResult);

        IAsyncResult BeginCreateNode(Node node, AsyncCallback callback, object state);
        Node EndCreateNode(IAsyncResult asyncResult);

        IAsyncResult BeginCreateOrganization(Organization organization, AsyncCallback callback, object state);
        Organization EndCreateOrganization(IAsyncResult asyncResult);

        IAsyncResult BeginDecommissionNode(OverlayId nodeId, AsyncCallback callback, object state);
        void EndDecommissionNode(IAsyncResult asyncResult);

        IAsyncResult BeginDeleteAlerts(OverlayId objectId, string dedupId, AsyncCallback callback, object state);
        void EndDeleteAlerts(IAsyncResult asyncResult);

        IAsyncResult BeginDeleteCustomer(OverlayId customerId, AsyncCallback callback, object state);
        Customer EndDeleteCustomer(IAsyncResult asyncResult);

        /// <summary>
        /// Users are disabled, enabled and retrieved by an email string rather than by an id, and
        /// each End returns the User.
        /// </summary>
        IAsyncResult BeginDisableUser(string email, AsyncCallback callback, object state);
        User EndDisableUser(IAsyncResult asyncResult);

        /// <summary>
        /// Echo test to confirm connectivity and validate the public key. The call returns the measured latency in addition to the server's time.
        /// </summary>
        /// <param name="callback">The async callback.</param>
        /// <param name="state">A state object to pass into the callback.</param>
        /// <returns>An async result to await the response on.</returns>
        IAsyncResult BeginEcho(AsyncCallback callback, object state);

        EchoResult EndEcho(IAsyncResult asyncResult);

        IAsyncResult BeginEnableUser(string email, AsyncCallback callback, object state);
        User EndEnableUser(IAsyncResult asyncResult);

        IAsyncResult BeginListAlerts(OverlayId objectId, AsyncCallback callback, object state);
        IEnumerable<Alert> EndListAlerts(IAsyncResult asyncResult);

        /// <summary>
        /// includeBillingDetails defaults to false after callback and state. As with fileSize, the
        /// default comes from this declaration whenever the call is made through the interface.
        /// </summary>
        IAsyncResult BeginListCustomers(AsyncCallback callback, object state, bool includeBillingDetails = false);
        IEnumerable<Customer> EndListCustomers(IAsyncResult asyncResult);

        /// <summary>
        /// The list calls for customers, nodes, organizations and alerts return IEnumerable from
        /// End. This differs from the IList returned by the folder and fragment lists.
        /// </summary>
        IAsyncResult BeginListNodes(AsyncCallback callback, object state);
        IEnumerable<Node> EndListNodes(IAsyncResult asyncResult);

        IAsyncResult BeginListOrganizations(AsyncCallback callback, object state);
        IEnumerable<Organization> EndListOrganizations(IAsyncResult asyncResult);

        /// <summary>
        /// Login and Logout take nothing beyond callback and state, so no credentials pass through
        /// these signatures.
        /// </summary>
        IAsyncResult BeginLogin(AsyncCallback callback, object state);
        void EndLogin(IAsyncResult asyncResult);

        IAsyncResult BeginLogout(AsyncCallback callback, object state);
        void EndLogout(IAsyncResult asyncResult);

        /// <summary>
        /// A heartbeat sends the Node and End returns a list of NodeTask, so tasks come back with
        /// each heartbeat.
        /// </summary>
        IAsyncResult BeginNodeHeartbeat(Node node, AsyncCallback callback, object state);
        IList<NodeTask> EndNodeHeartbeat(IAsyncResult asyncResult);

        IAsyncResult BeginPromoteNode(OverlayId nodeId, AsyncCallback callback, object state);
        void EndPromoteNode(IAsyncResult asyncResult);

        IAsyncResult BeginPutBcheckReport(BcheckReport bcheckReport, AsyncCallback callback, object state);
        void EndPutBcheckReport(IAsyncResult asyncResult);

        /// <summary>
        /// Recommissioning takes an organizationId alongside the node, while decommission, promote
        /// and restore take only the nodeId.
        /// </summary>
        IAsyncResult BeginRecommissionNode(OverlayId nodeId, OverlayId organizationId, AsyncCallback callback, object state);
        void EndRecommissionNode(IAsyncResult asyncResult);

        IAsyncResult BeginResetOrganizationPassword(string email, AsyncCallback callback, object state);
        Organization EndResetOrganizationPassword(IAsyncResult asyncResult);

        IAsyncResult BeginRestoreNode(OverlayId nodeId, AsyncCallback callback, object state);
        NodeRestoreResult EndRestoreNode(IAsyncResult asyncResult);

        /// <summary>
        /// Log collection pairs a node id with a CollectLogRequest and returns a
        /// CollectLogResponse.
        /// </summary>
        IAsyncResult BeginRetrieveAuthorizeLogs(OverlayId nodeId, CollectLogRequest request, AsyncCallback callback, object state);
        CollectLogResponse EndRetrieveAuthorizeLogs(IAsyncResult asyncResult);

        IAsyncResult BeginRetrieveNode(OverlayId nodeId, AsyncCallback callback, object state);
        Node EndRetrieveNode(IAsyncResult asyncResult);

        /// <summary>
        /// organizationId is nullable, so this call can be made without naming an organization.
        /// </summary>
        IAsyncResult BeginRetrieveOrganization(OverlayId? organizationId, AsyncCallback callback, object state);
        Organization EndRetrieveOrganization(IAsyncResult asyncResult);

        /// <summary>
        /// Throttle constants and throttle rates are fetched by two separate calls, neither of
        /// which takes arguments.
        /// </summary>
        IAsyncResult BeginRetrieveThrottleConstants(AsyncCallback callback, object state);
        ThrottleConstants EndRetrieveThrottleConstants(IAsyncResult asyncResult);

        IAsyncResult BeginRetrieveThrottleRates(AsyncCallback callback, object state);
        ThrottleRates EndRetrieveThrottleRates(IAsyncResult asyncResult);

        IAsyncResult BeginRetrieveUser(string email, AsyncCallback callback, object state);
        User EndRetrieveUser(IAsyncResult asyncResult);

        /// <summary>
        /// This function does not require authentication. It is used by the login page to retrieve the email address associated with the account name in addition to other values.
        /// </summary>
        /// <param name="email">The account name.</param>
        /// <param name="callback">The async callback.</param>
        /// <param name="state">A state object to pass into the callback.</param>
        /// <returns>An IAsyncResult.</returns>
        IAsyncResult BeginRetrieveUserUnauthenticated(string email, AsyncCallback callback, object state);

        User EndRetrieveUserUnauthenticated(IAsyncResult asyncResult);

        /// <summary>
        /// Executes a sample transaction with one responsible Node. This will be
        /// used to test that a Node is behind a router that's forwarding ports
        /// correctly.
        /// </summary>
        /// <param name="nodeId">The overlay id of the node to perform the tests on.</param>
        /// <param name="callback">The async callback.</param>
        /// <param name="state">A state object to pass into the callback.</param>
        /// <returns>An IAsyncResult.</returns>
        IAsyncResult BeginTestConnectivity(OverlayId nodeId, AsyncCallback callback, object state);

        /// <summary>
        /// Ends the async operation.
        /// </summary>
        /// <param name="asyncResult">The async result.</param>
        /// <returns>The test result.</returns>
        NodeConnectivityTestResult EndTestConnectivity(IAsyncResult asyncResult);

        /// <summary>
        /// Tests that the port is forwarded from outside the node.
        /// </summary>
        /// <param name="endpoint">The end point containing the port to test for forwarding.</param>
        /// <param name="callback">The async callback.</param>
        /// <param name="state">A state object to pass into the callback.</param>
        /// <returns>An async result to await the response on.</returns>
        IAsyncResult BeginTestPortForwarding(IPEndPoint endpoint, AsyncCallback callback, object state);

        /// <summary>
        /// Ends the async operation.
        /// </summary>
        /// <param name="asyncResult">The target async result.</param>
        /// <returns>The test result.</returns>
        NodeConnectivityTestResult EndTestPortForwarding(IAsyncResult asyncResult);

        IAsyncResult BeginTrustNode(OverlayId nodeId, AsyncCallback callback, object state);
        void EndTrustNode(IAsyncResult asyncResult);

        /// <summary>
        /// A billing update takes the organization's OverlayId separately from the Organization
        /// object, and End returns an Organization.
        /// </summary>
        IAsyncResult BeginUpdateBilling(OverlayId id, Organization organization, AsyncCallback callback, object state);
        Organization EndUpdateBilling(IAsyncResult asyncResult);

        IAsyncResult BeginUpdateCustomer(Customer customer, AsyncCallback callback, object state);
        Customer EndUpdateCustomer(IAsyncResult asyncResult);

        /// <summary>
        /// UpdateNode and UpdateNodeInfo both take a Node and return a Node, so only their names
        /// tell them apart.
        /// </summary>
        IAsyncResult BeginUpdateNode(Node node, AsyncCallback callback, object state);
        Node EndUpdateNode(IAsyncResult asyncResult);

        IAsyncResult BeginUpdateNodeInfo(Node node, AsyncCallback callback, object state);
        Node EndUpdateNodeInfo(IAsyncResult asyncResult);
    }
}
