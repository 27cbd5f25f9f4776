using System;
using System.Net;
using Velvarel.Control.Client.Model;
using Velvarel.Core.Http;

namespace Velvarel.Storage.Node.Contribution
{
    public partial class FragmentService
    {
        /// <summary>
        /// Reads the fragment from "/Fragment/{name}" or "/Fragment/{legacy name}/{block id}" and the
        /// transfer reason from its header; a bad name is refused.
        /// </summary>
        private static void ParseFragmentRequest(string resource, string reasonHeader, out FragmentId fragmentId, out TransferReason transferReason)
        {
            // The query string is dropped and empty segments removed, so "/Fragment/x/" reads as
            // "/Fragment/x"; the first segment is not checked here.
            var segments = resource.Split('?')[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length < 2 || segments.Length > 3 || !FragmentId.TryParse(segments[1], out fragmentId) ||
                (segments.Length == 3 && !TrySetBlockId(fragmentId, segments[2])) ||
                !(fragmentId.IsPrimaryNameSet || fragmentId.IsSecondaryNameSet))
            {
                throw new HttpException(HttpStatusCode.BadRequest, "Invalid fragment name.");
            }

            byte reason;
            // A missing or non-numeric header, or one above 255, gives Unknown; any value from 0
            // to 255 is cast as is.
            transferReason = byte.TryParse(reasonHeader, out reason) ? (TransferReason)reason : TransferReason.Unknown;
        }
    }
}
