// Stand-in for the maker's cloud control server: the binary "/api/v0/" calls (folders, files, sync, recovery, seeding).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Velvarel.Control.Client.Model;
using Velvarel.Control.Client.Pipeline.Download;
using Velvarel.Core;
using Velvarel.Core.Synchronization;

namespace CloudControl
{
    public sealed partial class Dispatcher
    {
        private const int SyncBatchSize = 100;

        private object DispatchApi(Call call)
        {
            string method = call.Method, head = call.Seg(0), id = call.Seg(1), part = call.Seg(2);
            bool delete = method == "DELETE" || (method == "POST" && call.Arg("method") == "delete");
            if (head == "folder" && id == null)
                return method == "POST" ? (object)CreateFolder(call, call.Read<Folder>()) : ListFolders(call);

            if (head == "folder" && part == null)
            {
                if (method == "GET" && id.Length == 40)
                    throw new Fail(HttpStatusCode.NotFound, "no legacy folder here");

                FolderState state = FindFolder(call, id);
                if (method == "GET")
                    return state.Folder;
                if (method == "DELETE")
                    store.Folders.Remove(state.Folder.Id);
                else
                    UpdateFolder(state.Folder, call.Read<Folder>());

                return state.Folder;
            }

            if (head == "folder" && part == "block") // recovery downloads report under folder 0
            {
                ReportDownload(Find(store.Blocks, call.Seg(3), "block"), call.Read<BlockDownloadResult>());
                return null;
            }

            if (head == "folder")
            {
                FolderState folder = FindFolder(call, id);
                switch (part)
                {
                    case "metadata": return Metadata(folder, call.PathFrom(3), call.Flag("includeBlocks"), call.Flag("includeDeleted"), call.Flag("includeContents"));
                    case "search": return Search(folder, call.PathFrom(3), call.Arg("q"), int.Parse(call.Arg("startIndex") ?? "1"), int.Parse(call.Arg("pageSize") ?? "100"));
                    case "file":
                        if (delete)
                            return Delete(folder, call.PathFrom(3), false, false, ReadSyncInfo(call));
                        if (method == "POST" && call.Arg("uploads") != null)
                            return InitiateUpload(call.PathFrom(3));
                        if (method == "PUT" && (call.Arg("copy_source") ?? call.Arg("move_source")) != null)
                            return CopyOrMove(folder, call.Arg("copy_source") ?? call.Arg("move_source"), call.PathFrom(3), call.Arg("move_source") != null);
                        break;
                    case "subfolder":
                        if (delete)
                            return Delete(folder, call.PathFrom(3), true, call.Flag("recursive"), ReadSyncInfo(call));
                        if (method == "PUT")
                            return CreateSubFolder(folder, call.PathFrom(3), ReadSyncInfo(call));
                        break;
                    case "uploads":
                        Upload upload = Find(store.Uploads, call.Seg(3), "upload");
                        if (call.Seg(4) == null)
                            return CompleteUpload(folder, upload, call.Read<FileCompleteRequest>());
                        if (call.Seg(5) == null)
                            return InitiateBlock(upload, call.Read<FileBlock>());
                        Commit(Find(store.Blocks, call.Seg(5), "block"), call.Read<BlockUploadResult>());
                        return null;
                }
            }

            if (head == "sync")
                return Sync(call, FindFolder(call, id), part);
            if (head == "filerecovery" || head == "blockrecovery" || head == "seedplacement")
                return Recovery(call, head, id, part);

            throw new Fail(HttpStatusCode.NotFound, "no such resource");
        }

        #region Folders

        private FolderState FindFolder(Call call, string id)
        {
            FolderState state = Find(store.Folders, id, "folder");
            if (state.Organization != CallerOrganization(call))
                throw new Fail(HttpStatusCode.Forbidden, "the folder belongs to another organization");

            return state;
        }

        private List<Folder> ListFolders(Call call)
        {
            OverlayId organization = CallerOrganization(call);
            OverlayId nodeId;
            bool byNode = OverlayId.TryParse(call.Arg("nodeId"), out nodeId);
            return store.Folders.Values.Where(f => f.Organization == organization)
                .Select(f => f.Folder)
                .Where(f => !byNode || f.OwnerNodeId == nodeId || (f.PermissionsGranted != null && f.PermissionsGranted.Any(p => p.Node != null && p.Node.Id == nodeId)))
                .ToList();
        }

        private Folder CreateFolder(Call call, Folder folder)
        {
            OverlayId owner;
            Node node;
            if (!OverlayId.TryParse(call.Arg("nodeId"), out owner) && store.Nodes.TryGetValue(Who(call), out node))
                owner = node.Id;

            folder.Id = store.NextId();
            folder.OwnerNodeId = owner;
            if (folder.EncryptionKey == null)
            {
                folder.EncryptionKey = new byte[32]; // AES-256 key of the folder's blocks
                using (var random = RandomNumberGenerator.Create())
                    random.GetBytes(folder.EncryptionKey);
            }

            var state = new FolderState { Folder = folder, Organization = CallerOrganization(call), Replica = ReplicaId.NewId() };
            state.Knowledge = new SyncSummary(state.Replica, 0);
            store.Folders[folder.Id] = state;
            return folder;
        }

        private static void UpdateFolder(Folder folder, Folder update)
        {
            folder.Name = update.Name ?? folder.Name;
            folder.PermissionsGranted = update.PermissionsGranted;
            folder.MaximumFileVersions = update.MaximumFileVersions;
            folder.MaximumFileAgeInDays = update.MaximumFileAgeInDays;
        }

        #endregion

        #region Items

        private static string Parent(string path)
        {
            int slash = path.LastIndexOf('/');
            return slash < 0 ? string.Empty : path.Substring(0, slash);
        }

        private static ItemMetadata FindItem(FolderState folder, string path, bool includeDeleted = false)
        {
            ItemMetadata item;
            if (!folder.Items.TryGetValue(path, out item) || (item.IsTombstone && !includeDeleted))
                throw new Fail(HttpStatusCode.NotFound, "no such item: " + path);

            return item;
        }

        private ItemSyncInfo ReadSyncInfo(Call call)
        {
            return call.Context.Request.ContentLength64 > 0 ? call.Read<ItemSyncInfo>() : null;
        }

        /// <summary>Stores the item as the folder's latest change, with the caller's sync identity or one of its own.</summary>
        private static ItemMetadata Save(FolderState folder, ItemMetadata item, ItemSyncInfo syncInfo)
        {
            folder.Tick++;
            if (syncInfo != null)
            {
                item.ItemId = syncInfo.ItemId;
                item.CreationVersion = syncInfo.CreationVersion;
                item.ChangeVersion = syncInfo.ChangeVersion;
                item.ModifiedTimeUtc = syncInfo.ModifiedTimeUtc ?? item.ModifiedTimeUtc;
                if (syncInfo.Summary != null)
                    folder.Knowledge.Union(syncInfo.Summary);
            }
            else
            {
                if (item.ItemId == default(ItemId))
                {
                    item.ItemId = new ItemId((ushort)item.RelativePath.Split('/').Length, folder.Replica, folder.Tick);
                    item.CreationVersion = new VersionElement(0, folder.Tick);
                }

                item.ChangeVersion = new VersionElement(0, folder.Tick);
            }

            item.ModifiedTimeUtc = item.ModifiedTimeUtc ?? DateTime.UtcNow;
            folder.Knowledge.SetLocalTick(folder.Tick);
            folder.Items[item.RelativePath] = item;
            return item;
        }

        /// <summary>A copy of the item to answer, its blocks located on the storage nodes that hold them now.</summary>
        private ItemMetadata View(FolderState folder, ItemMetadata item, bool blocks, bool deleted = false, bool contents = false)
        {
            var view = new ItemMetadata
            {
                RelativePath = item.RelativePath, IsSubFolder = item.IsSubFolder, IsTombstone = item.IsTombstone, Size = item.Size,
                ModifiedTimeUtc = item.ModifiedTimeUtc, IsRestorable = item.IsRestorable, ItemId = item.ItemId,
                CreationVersion = item.CreationVersion, ChangeVersion = item.ChangeVersion, Checksum = item.Checksum,
            };

            if (blocks)
            {
                view.Blocks = item.Blocks;
                foreach (FileBlock block in item.Blocks)
                {
                    foreach (var holder in store.Blocks[block.BlockId].Holders)
                        block.Fragments[holder.Key].NodeEndPoint = store.Nodes[holder.Value].StorageNode == null ? null : store.Nodes[holder.Value].StorageNode.IPEndPoint;
                }
            }

            if (contents)
            {
                view.Contents = folder.Items.Values.Where(i => Parent(i.RelativePath) == item.RelativePath && (deleted || !i.IsTombstone))
                    .OrderBy(i => i.RelativePath, StringComparer.Ordinal).Select(i => View(folder, i, false)).ToList();
            }

            return view;
        }

        private ItemMetadata Metadata(FolderState folder, string path, bool blocks, bool deleted, bool contents)
        {
            ItemMetadata item = path.Length == 0 ? new ItemMetadata { RelativePath = path, IsSubFolder = true } : FindItem(folder, path, deleted);
            return View(folder, item, blocks, deleted, contents);
        }

        private GenericRestResponse<IList<ItemMetadata>> Search(FolderState folder, string path, string query, int startIndex, int pageSize)
        {
            var found = folder.Items.Values
                .Where(i => !i.IsTombstone && (path.Length == 0 || i.RelativePath.StartsWith(path + "/", StringComparison.Ordinal)))
                .Where(i => string.IsNullOrEmpty(query) || i.RelativePath.Substring(i.RelativePath.LastIndexOf('/') + 1).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(i => i.RelativePath, StringComparer.Ordinal).ToList();
            return new GenericRestResponse<IList<ItemMetadata>>
            {
                Entry = found.Skip(Math.Max(startIndex - 1, 0)).Take(pageSize).Select(i => View(folder, i, false)).ToList(),
                StartIndex = startIndex, ItemsPerPage = pageSize, TotalResults = found.Count,
            };
        }

        private ItemMetadata Delete(FolderState folder, string path, bool subFolder, bool recursive, ItemSyncInfo syncInfo)
        {
            ItemMetadata item = FindItem(folder, path);
            if (item.IsSubFolder != subFolder)
                throw new Fail(HttpStatusCode.NotFound, subFolder ? "not a subfolder: " + path : "not a file: " + path);

            var inside = folder.Items.Values.Where(i => !i.IsTombstone && i.RelativePath.StartsWith(path + "/", StringComparison.Ordinal)).ToList();
            if (inside.Count > 0 && !recursive)
                throw new Fail(HttpStatusCode.Conflict, "the subfolder is not empty");

            foreach (ItemMetadata child in inside)
            {
                child.IsTombstone = true;
                Save(folder, child, null);
            }

            item.IsTombstone = true;
            return View(folder, Save(folder, item, syncInfo), false);
        }

        private ItemMetadata CreateSubFolder(FolderState folder, string path, ItemSyncInfo syncInfo)
        {
            ItemMetadata item;
            if (folder.Items.TryGetValue(path, out item) && !item.IsTombstone)
                return View(folder, item, false);

            return View(folder, Save(folder, new ItemMetadata { RelativePath = path, IsSubFolder = true }, syncInfo), false);
        }

        private ItemMetadata CopyOrMove(FolderState folder, string sourcePath, string targetPath, bool move)
        {
            ItemMetadata source = FindItem(folder, sourcePath);
            var target = new ItemMetadata { RelativePath = targetPath, Size = source.Size, Checksum = source.Checksum, Blocks = source.Blocks, ModifiedTimeUtc = source.ModifiedTimeUtc };
            if (move)
            {
                source.IsTombstone = true;
                Save(folder, source, null);
            }

            return View(folder, Save(folder, target, null), false);
        }

        #endregion

        #region Uploads and blocks

        private static T Find<T>(Dictionary<ulong, T> map, string id, string what)
        {
            ulong key;
            T value;
            if (!ulong.TryParse(id, out key) || !map.TryGetValue(key, out value))
                throw new Fail(HttpStatusCode.NotFound, "no such " + what);

            return value;
        }

        private FileUploadResponse InitiateUpload(string path)
        {
            var upload = new Upload { Id = store.NextId(), Path = path };
            store.Uploads[upload.Id] = upload;
            return new FileUploadResponse { FileUploadId = upload.Id };
        }

        private BlockUploadResponse InitiateBlock(Upload upload, FileBlock block)
        {
            ulong blockId;
            if (!upload.Blocks.TryGetValue(block.Number, out blockId))
                upload.Blocks[block.Number] = blockId = store.NextId();

            block.BlockId = blockId;
            var state = new BlockState { Block = block };
            store.Blocks[blockId] = state;
            return Placement(state, BlockUploadAction.Upload, block.Fragments == null ? null : block.Fragments.Keys.ToList(), null);
        }

        /// <summary>A new commit token and one target per fragment (each target takes one), spread over the storage nodes that reported an end point (but the one excepted).</summary>
        private BlockUploadResponse Placement(BlockState state, BlockUploadAction action, ICollection<byte> positions, OverlayId? except)
        {
            state.CommitToken = store.NextId();
            state.Targets = new Dictionary<int, OverlayId>();
            var targets = new List<FragmentUploadTarget>();
            List<Node> nodes = store.Nodes.Values.Where(n => n.StorageNode != null && n.StorageNode.IPEndPoint != null && n.Id != except).ToList();
            int count = nodes.Count == 0 ? 0 : Math.Max(nodes.Count, positions == null ? 0 : positions.Count);
            for (int i = 0; i < count; i++)
            {
                targets.Add(new FragmentUploadTarget { TargetId = i + 1, EndPoint = nodes[i % nodes.Count].StorageNode.IPEndPoint });
                state.Targets[i + 1] = nodes[i % nodes.Count].Id;
            }

            return new BlockUploadResponse
            {
                Action = action, BlockId = state.Block.BlockId, Format = (byte)state.Block.Format, BlockCommitToken = state.CommitToken,
                FragmentPositions = positions, Targets = targets,
            };
        }

        /// <summary>Records which target took each uploaded fragment.</summary>
        private void Commit(BlockState state, BlockUploadResult result)
        {
            if (result.BlockCommitToken != state.CommitToken)
                throw new Fail(HttpStatusCode.Conflict, "stale block commit token");

            HashSet<byte> lost;
            store.Lost.TryGetValue(state.Block.BlockId, out lost);
            foreach (var uploaded in result.FragmentsUploaded ?? new Dictionary<byte, FragmentUploadResult>())
            {
                OverlayId holder;
                if (!state.Targets.TryGetValue(uploaded.Value.TargetId, out holder))
                    continue;

                if (state.Block.Fragments == null)
                    state.Block.Fragments = new Dictionary<byte, Fragment>();
                if (!state.Block.Fragments.ContainsKey(uploaded.Key))
                    state.Block.Fragments[uploaded.Key] = new Fragment { Position = uploaded.Key };

                state.Holders[uploaded.Key] = holder;
                if (lost != null)
                    lost.Remove(uploaded.Key);
            }

            if (lost != null && lost.Count == 0)
                store.Lost.Remove(state.Block.BlockId);
        }

        private ItemMetadata CompleteUpload(FolderState folder, Upload upload, FileCompleteRequest request)
        {
            ItemMetadata item, previous;
            item = new ItemMetadata
            {
                RelativePath = upload.Path, Size = request.Size, Checksum = request.Checksum,
                Blocks = upload.Blocks.Values.Select(id => store.Blocks[id].Block).ToList(),
            };

            if (folder.Items.TryGetValue(upload.Path, out previous) && !previous.IsTombstone)
            {
                item.ItemId = previous.ItemId;
                item.CreationVersion = previous.CreationVersion;
            }

            store.Uploads.Remove(upload.Id);
            return View(folder, Save(folder, item, request.SyncInfo), true);
        }

        private void ReportDownload(BlockState state, BlockDownloadResult result)
        {
            foreach (var fragment in result.TargetResults ?? new Dictionary<byte, DownloadFragmentResult>())
            {
                if (fragment.Value != DownloadFragmentResult.NoHost && fragment.Value != DownloadFragmentResult.FailedConnection && fragment.Value != DownloadFragmentResult.ConnectedButNotFound)
                    continue;

                if (!store.Lost.ContainsKey(state.Block.BlockId))
                    store.Lost[state.Block.BlockId] = new HashSet<byte>();

                store.Lost[state.Block.BlockId].Add(fragment.Key);
            }
        }

        #endregion
    }
}
