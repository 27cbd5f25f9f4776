/*
 * Groups a node's cloud records (node, sync node, storage node) and its configuration with flags
 * marking which of those cloud records have changed.
 */
using System.Configuration;
using Velvarel.Control.Client.Model;
using Model = Velvarel.Control.Client.Model;

namespace Velvarel.Node.Api
{
    public class NodeData
    {
        public Model.Node Node { get; set; }
        public SyncNode SyncNode { get; set; }
        public StorageNode StorageNode { get; set; }
        public Configuration Configuration { get; set; }
        public bool CloudNodeChanged { get; set; }
        public bool CloudSyncNodeChanged { get; set; }
        public bool CloudContributionNodeChagned { get; set; }
    }
}
