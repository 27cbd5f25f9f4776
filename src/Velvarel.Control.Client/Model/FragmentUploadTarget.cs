/*
 * Pairs a numeric target id with the network endpoint for fragments, and ToString prints them as
 * id->endpoint.
 */
using System.Net;

namespace Velvarel.Control.Client.Model
{
    public class FragmentUploadTarget
    {
        public int TargetId { get; set; }
        public IPEndPoint EndPoint { get; set; }

        public override string ToString()
        {
            return string.Format("{0}->{1}", TargetId, EndPoint);
        }
    }
}
