/*
 * Plain data classes for nodes, with a customer name and folder list. Each NodeFolderNode starts
 * with an empty Folders list, so callers can add folders without a null check.
 */
namespace Velvarel.Node.Web.Models
{
    using System.Collections.Generic;
    using Velvarel.Core;

    public class NodeFolderFolder
    {
        public string Name { get; set; }
        public ulong Id { get; set; }
    }

    public class NodeFolderNode
    {
        public string Name { get; set; }
        public string CustomerName { get; set; }
        public OverlayId Id { get; set; }
        public List<NodeFolderFolder> Folders { get; set; }

        public NodeFolderNode()
        {
            Folders = new List<NodeFolderFolder>();
        }
    }
}
