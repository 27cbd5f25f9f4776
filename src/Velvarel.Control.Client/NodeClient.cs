/*
 * Talks HTTP to one storage node, uploading and downloading fragments through the Begin/End
 * asynchronous pattern of RestfulClient. Each call builds a path under /Fragment from the
 * fragment's names and sends the transfer reason and request id as headers before handing off to
 * the base class's upload or download.
 */
namespace Velvarel.Control.Client
{
    using System;
    using System.Collections.Specialized;
    using System.Net;

    using Velvarel.Control.Client.Model;
    using Velvarel.Core.IO;
    using Velvarel.Core.Rest;

    internal sealed class NodeClient : RestfulClient, INodeClient
    {
        /// <summary>
        /// Header carrying the TransferReason, written as its underlying byte value in decimal.
        /// </summary>
        public const string FragmentTransferReasonHeader = "velvarel-reason";

        public NodeClient(IPEndPoint endPoint)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException("endPoint");
            }

            // Plain http on the endpoint's address and port; every request path is resolved
            // against this.
            this.BaseUri = new UriBuilder("http", endPoint.Address.ToString(), endPoint.Port).Uri;

            // Fixed transport settings for every node request; the timeout values are in
            // milliseconds.
            this.KeepAlive = false;
            this.Expect100Continue = true;
            this.ProtocolVersion = HttpVersion.Version11;
            this.ConnectionTimeout = 100000; // 100 seconds
            this.ResponseTimeout = 300000; // 300 seconds
            this.ReadWriteTimeout = 30000; // 30 seconds
            this.RetrySleepTime = 0;
        }

        public Uri BaseUri { get; private set; }

        #region Put Fragment
        /// <summary>
        /// Passes a null copy method, leaving the upload to the base class's default copy.
        /// </summary>
        public IAsyncResult BeginPutFragment(FragmentId fragmentId, System.IO.Stream stream, TransferReason reason, string requestId, AsyncCallback callback, object state)
        {
            return BeginPutFragment(fragmentId, stream, null, reason, requestId, callback, state);
        }

        public IAsyncResult BeginPutFragment(FragmentId fragmentId, System.IO.Stream stream, IAsyncCopyMethod copyMethod, TransferReason reason, string requestId, AsyncCallback callback, object state)
        {
            // A zero BlockId is rejected before any request is built.
            if (fragmentId.BlockId == 0)
            {
                throw new ApplicationException("Always expecting a block Id to be set on the fragment Id");
            }

            // Uploads are always addressed by the primary fragment name alone.
            string path = string.Format("/Fragment/{0}", fragmentId.PrimaryFragmentName);
            NameValueCollection headers = new NameValueCollection();
            headers[FragmentTransferReasonHeader] = ((byte)reason).ToString();
            headers["velvarel-reqid"] = requestId;
            return this.BeginUploadContent(this.BaseUri, path, stream, false, copyMethod, headers, callback, state);
        }

        public void EndPutFragment(IAsyncResult result)
        {
            this.EndUploadContent(result);
        }
        #endregion

        #region Get Fragment
        public IAsyncResult BeginGetFragment(FragmentId fragmentId, TransferReason reason, string requestId, AsyncCallback callback, object state)
        {
            // Without a secondary name the path uses only the primary name; otherwise the fragment
            // name is built from LegacyBlockId and BlockId is appended as a second path segment.
            var path = !fragmentId.IsSecondaryNameSet ? string.Format("/Fragment/{0}", fragmentId.PrimaryFragmentName)
                                                      : string.Format("/Fragment/{0}/{1}", fragmentId.GetFragmentName(fragmentId.LegacyBlockId.ToString()), fragmentId.BlockId);
            var headers = new NameValueCollection();
            headers[FragmentTransferReasonHeader] = ((byte)reason).ToString();
            headers["velvarel-reqid"] = requestId;
            return this.BeginDownloadContent(this.BaseUri, path, false, headers, callback, state);
        }

        /// <summary>
        /// Completes the download begun above and hands back the response content as a stream.
        /// </summary>
        public System.IO.Stream EndGetFragment(IAsyncResult result)
        {
            return this.EndDownloadContent(result);
        }
        #endregion
    }
}
