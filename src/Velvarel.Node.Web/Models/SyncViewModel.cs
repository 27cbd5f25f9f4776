using System.Collections.Generic;
using System.Linq;
using Velvarel.Core;

namespace Velvarel.Node.Web.Models
{
    /// <summary>
    /// Folder step of the setup flow. It lists other nodes' online folders and round-trips this
    /// node's folder mappings.
    /// </summary>
    public class SyncViewModel : MasterViewModel
    {
        public OverlayId NodeId { get; internal set; }

        public IEnumerable<NodeFolderNode> NodeFoldersNodes { get; internal set; }

        public List<SyncFolderModel> Folders { get; set; }

        public string ContributionPath { get; private set; }

        public SyncViewModel()
        {
            Folders = new List<SyncFolderModel>();
        }

        public void LoadFromNode(Velvarel.Node.Api.Node node, int completedStep, bool isOobe)
        {
            LoadFromNode(node, "folder", completedStep, isOobe);
            string label = IsContribEnabled ? Resources._.Contribution : Resources._.Bandwidth;
            ButtonLabel = isOobe ? string.Format("{0}: {1}", Resources._.Step4, label) : Resources._.Apply;
            NodeId = node.NodeId;

            var nodeFoldersNodes = new List<NodeFolderNode>();
            foreach (var aNode in node.GetExistingNodes())
            {
                // A node with no customer name is shown with the Self label wrapped in angle
                // brackets.
                string customerName = string.Format("<{0}>", Resources._.Self);
                if (!string.IsNullOrEmpty(aNode.CustomerName)) { customerName = aNode.CustomerName; }

                var nodeFolderNode = new NodeFolderNode { Name = aNode.Name, Id = aNode.Id, CustomerName = customerName};
                // Folders are listed only for online sync nodes, and only those owned by that
                // node. Offline nodes still appear, with an empty folder list.
                if (aNode.SyncNode != null && aNode.SyncNode.Status == Velvarel.Control.Client.Model.SyncNodeStatus.Online)
                {
                    foreach (var folder in node.GetFoldersForNode(aNode.Id).Where(f => f.OwnerNodeId == aNode.Id))
                    {
                        nodeFolderNode.Folders.Add(new NodeFolderFolder { Id = folder.Id, Name = folder.Name });
                    }
                }
                nodeFoldersNodes.Add(nodeFolderNode);
            }

            // ContributionPath stays null when contribution is disabled.
            if (IsContribEnabled) 
            { 
                ContributionPath = node.ContributionService.FragmentStorePath;
            }
            
            NodeFoldersNodes = nodeFoldersNodes;

            Folders = new List<SyncFolderModel>();
            foreach (SyncFolderMapping map in node.SyncService.FolderMappings)
            {
                // FolderId and CloudFolderId both come from RemoteFolderId. A loaded mapping with
                // a nonzero id therefore goes through the update path on save.
                Folders.Add(new SyncFolderModel
                {
                    CloudFolder = map.RemoteFolderName,
                    VolumeSnapshots = map.VssEnabled,
                    FolderId = map.RemoteFolderId,
                    LocalFolder = map.LocalPath,
                    CloudFolderId = map.RemoteFolderId,
                    ReadOnly = map.Direction == SyncFolderDirection.StrictMirror,
                    IsDownload = !node.SyncService.IsFolderOwnedByThisNode(map)
                });
            }
        }

        /// <summary>
        /// Base settings are saved before the folder mappings are applied.
        /// </summary>
        public override void SaveToNode(Velvarel.Node.Api.Node node)
        {
            base.SaveToNode(node);
            ApplyFolders(node);
        }
        
        public void ApplyFolders(Velvarel.Node.Api.Node node)
        {
            // Split the Folders in two list: add and update
            var toAdd = new List<SyncFolderMapping>();
            var toUpdate = new Dictionary<ulong, SyncFolderMapping>();
            foreach (SyncFolderModel folder in Folders)
            {
                // Only a downloaded folder marked read-only becomes StrictMirror. A read-only
                // local folder still maps to Inbound.
                SyncFolderDirection direction = folder.IsDownload && folder.ReadOnly ? SyncFolderDirection.StrictMirror : SyncFolderDirection.Inbound;

                var mapping = new SyncFolderMapping
                {
                    Direction = direction,
                    RemoteFolderId = folder.CloudFolderId == 0 ? folder.FolderId : folder.CloudFolderId,
                    RemoteFolderName = folder.CloudFolder,
                    LocalPath = folder.LocalFolder,
                    VssEnabled = folder.VolumeSnapshots,
                };

                // When the folder is local, FolderId is 0, so this add it to the new folders.
                // Otherwise, when stored in the backup, or downloaded on a different node, the FolderId is not zero,
                // so add it to the toUpdate dictionary.
                if (folder.FolderId == 0)
                {
                    toAdd.Add(mapping);
                }
                else
                {
                    // If two entries share a FolderId, the last one wins.
                    toUpdate[folder.FolderId] = mapping;
                }
            }

            // Folders loaded from disk that are on toAdd list will be deleted and added again.
            foreach (SyncFolderMapping folder in node.SyncService.FolderMappings.ToArray())
            {
                if (!toUpdate.Keys.Contains(folder.RemoteFolderId))
                {
                    node.SyncService.DeleteFolder(folder.RemoteFolderId);
                }
            }

            // Order of removing, adding and updating is important otherwise the update order has to be reversed or
            // have some intermediate updates (while the remove folder is being released).
            // This isn't ideal but a bug was found where on auto download the folder wasn't being applied.
            foreach (SyncFolderMapping mapping in toAdd)
            {
                node.SyncService.AddFolder(mapping);
            }

            foreach (var mapping in toUpdate)
            {
                node.SyncService.UpdateFolder(mapping.Key, mapping.Value);
            }
        }
    }
}
