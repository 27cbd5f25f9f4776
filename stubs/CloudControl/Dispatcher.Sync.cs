// Stand-in for the maker's cloud control server: sync knowledge, recovery and seed placement.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Synchronization;
using Velvarel.Storage.Node;

namespace CloudControl
{
    public sealed partial class Dispatcher
    {
        private object Sync(Call call, FolderState folder, string part)
        {
            string method = call.Method;
            if (part == null && method == "GET")
                return new SyncParameters { BatchSize = SyncBatchSize, Summary = folder.Knowledge };
            if (part == null && method == "POST")
            {
                folder.Knowledge.Union(call.Read<SyncSummary>());
                return null;
            }

            if (part == "changes")
                return Changes(folder, call.Read<GetChangesParameters>());
            if (part == "metrics")
                return folder.Metrics = call.Read<SyncSessionMetrics>();
            if (part == "items" && method == "POST")
            {
                string path = call.PathFrom(3);
                ItemMetadata item;
                if (!folder.Items.TryGetValue(path, out item))
                    item = new ItemMetadata { RelativePath = path, IsSubFolder = call.Flag("subfolder") };

                item.IsTombstone = true;
                return View(folder, Save(folder, item, call.Read<ItemSyncInfo>()), false);
            }

            if (part == "items")
            {
                ItemId itemId;
                ItemMetadata found = ItemId.TryParse(call.Seg(3), out itemId) ? folder.Items.Values.FirstOrDefault(i => i.ItemId == itemId) : null;
                if (found == null)
                    throw new Fail(HttpStatusCode.NotFound, "no such item");

                return View(folder, method == "PUT" ? Save(folder, found, call.Read<ItemSyncInfo>()) : found, true);
            }

            throw new Fail(HttpStatusCode.NotFound, "no such resource");
        }

        /// <summary>The folder's changes from the starting id on that the target's summary does not hold, in item id order.</summary>
        private static GetChangesResult Changes(FolderState folder, GetChangesParameters parameters)
        {
            var pending = folder.Items.Values
                .Where(i => i.ItemId.CompareTo(parameters.StartingId) >= 0)
                .Where(i => parameters.TargetSummary == null || !parameters.TargetSummary.Contains(i.ItemId, i.ChangeVersion))
                .OrderBy(i => i.ItemId).ToList();
            var batch = pending.Take(parameters.BatchSize > 0 ? parameters.BatchSize : SyncBatchSize).ToList();
            bool last = batch.Count == pending.Count;
            ItemId end = last ? ItemId.MaxValue : batch[batch.Count - 1].ItemId;
            return new GetChangesResult
            {
                Batch = new ChangeBatchOrdered
                {
                    StartingId = parameters.StartingId, EndingId = end, IsLastBatch = last,
                    BatchSummary = folder.Knowledge.Project(parameters.StartingId, end, !last),
                    Changes = batch.Select(i => new ItemVersion(i.ItemId, i.ChangeVersion) { ItemSummary = folder.Knowledge.Project(i.ItemId) }).ToList(),
                },
            };
        }

        private object Recovery(Call call, string head, string id, string part)
        {
            Node node = CallerNode(call);
            if (head == "filerecovery" && id == null)
                return FilesToRecover(node);
            if (head == "blockrecovery" && id == null)
                return NextBlockToRecover();
            if (head == "seedplacement" && id == "legacyblock")
                return new List<BlockUploadResponse> { new BlockUploadResponse { Action = BlockUploadAction.Skip } }; // no legacy blocks here

            if (head == "filerecovery" && call.Seg(2) == "0")
            {
                // Block 0: the node gives up recovering the file.
                foreach (FileBlock block in FindByPathHash(call.Arg("folderId"), call.Arg("pathHash")).Blocks)
                    store.Lost.Remove(block.BlockId);

                return new BlockUploadResponse { Action = BlockUploadAction.Skip };
            }

            BlockState state = Find(store.Blocks, head == "seedplacement" && id != "block" ? id : call.Seg(2), "block");
            HashSet<byte> lost;
            if (call.Seg(3) == "placement" || (head == "seedplacement" && id != "block"))
            {
                Commit(state, call.Read<BlockUploadResult>());
                return null;
            }

            if (head == "seedplacement")
            {
                var held = state.Holders.Where(h => h.Value == node.Id).Select(h => h.Key).ToList();
                return held.Count == 0 ? new BlockUploadResponse { Action = BlockUploadAction.Skip, BlockId = state.Block.BlockId } : Placement(state, BlockUploadAction.Create, held, node.Id);
            }

            if (!store.Lost.TryGetValue(state.Block.BlockId, out lost))
                return new BlockUploadResponse { Action = BlockUploadAction.Skip, BlockId = state.Block.BlockId };

            return Placement(state, BlockUploadAction.Rebuild, lost.ToList(), null);
        }

        private ItemMetadata FindByPathHash(string folderId, string pathHash)
        {
            ulong id;
            FolderState folder;
            ItemMetadata item = ulong.TryParse(folderId, out id) && store.Folders.TryGetValue(id, out folder)
                ? folder.Items.Values.FirstOrDefault(i => string.Equals(Util.ByteArrayToString(FilePath.GetPathHash(i.RelativePath)), pathHash, StringComparison.OrdinalIgnoreCase))
                : null;
            if (item == null)
                throw new Fail(HttpStatusCode.NotFound, "no such file");

            return item;
        }

        /// <summary>The files of the node's own folders with blocks reported lost, for the node to upload again.</summary>
        private List<FileRecoveryResponse> FilesToRecover(Node node)
        {
            return store.Folders.Values.Where(f => f.Folder.OwnerNodeId == node.Id)
                .SelectMany(f => f.Items.Values.Where(i => !i.IsTombstone && i.Blocks.Any(b => store.Lost.ContainsKey(b.BlockId)))
                    .Select(i => new FileRecoveryResponse
                    {
                        FolderId = f.Folder.Id, RelativePath = i.RelativePath,
                        BlockRecoveryInfo = i.Blocks.Where(b => store.Lost.ContainsKey(b.BlockId)).Select(b => new FileRecoveryBlockInfo(b.BlockId, b.Number, b.Hash)).ToArray(),
                    }))
                .ToList();
        }

        /// <summary>A block with lost fragments: its remaining fragments to rebuild from and targets for the lost ones.</summary>
        private object NextBlockToRecover()
        {
            if (store.Lost.Count == 0)
                return Call.NoContent;

            var lost = store.Lost.First();
            BlockState state = store.Blocks[lost.Key];
            BlockUploadResponse placement = Placement(state, BlockUploadAction.Rebuild, lost.Value.ToList(), null);
            return new BlockRecoveryResponse
            {
                BlockId = lost.Key, BlockCommitToken = placement.BlockCommitToken, Format = placement.Format, Size = state.Block.Size,
                // every fragment with its hash (the client derives the block id from all and checks the rebuilt ones), the lost at no end point
                Fragments = state.Block.Fragments.ToDictionary(f => f.Key, f => new Fragment
                {
                    Hash = f.Value.Hash, Position = f.Key,
                    NodeEndPoint = lost.Value.Contains(f.Key) || !state.Holders.ContainsKey(f.Key) || store.Nodes[state.Holders[f.Key]].StorageNode == null
                        ? null : store.Nodes[state.Holders[f.Key]].StorageNode.IPEndPoint,
                }),
                FragmentPositions = placement.FragmentPositions, Targets = placement.Targets,
            };
        }
    }
}
