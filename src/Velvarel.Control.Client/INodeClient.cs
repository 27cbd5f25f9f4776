/*
 * Declares a node's fragment transfer calls as Begin/End pairs. A fragment, keyed by FragmentId
 * and tagged with a TransferReason and request id, is either put from a stream or fetched as a
 * stream.
 */
using System;
using System.IO;
using Velvarel.Control.Client.Model;
using Velvarel.Core.IO;
using Velvarel.Core.Rest;

namespace Velvarel.Control.Client
{
    interface INodeClient : IRestfulClient
    {
        Uri BaseUri { get; }

        IAsyncResult BeginPutFragment(FragmentId fragId, Stream stream, TransferReason reason, string requestId, AsyncCallback callback, object state);
        /// <summary>
        /// Same as the overload above, with an added IAsyncCopyMethod; both overloads end through
        /// EndPutFragment.
        /// </summary>
        IAsyncResult BeginPutFragment(FragmentId fragId, Stream stream, IAsyncCopyMethod copyMethod, TransferReason reason, string requestId, AsyncCallback callback, object state);
        void EndPutFragment(IAsyncResult result);

        IAsyncResult BeginGetFragment(FragmentId fragmentId, TransferReason reason, string requestId, AsyncCallback callback, object state);
        Stream EndGetFragment(IAsyncResult result);
    }
}
