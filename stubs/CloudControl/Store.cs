// Stand-in for the maker's cloud control server: everything it has been told, kept in memory only.
using System;
using System.Collections.Generic;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Synchronization;

namespace CloudControl
{
    public sealed class Store
    {
        private ulong lastId;

        public readonly Dictionary<string, User> Users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<OverlayId, Organization> Organizations = new Dictionary<OverlayId, Organization>();

        /// <summary>The organization of each user and node, by their id.</summary>
        public readonly Dictionary<OverlayId, OverlayId> OrganizationOf = new Dictionary<OverlayId, OverlayId>();

        /// <summary>The user or node id logged in under each session cookie.</summary>
        public readonly Dictionary<string, OverlayId> Sessions = new Dictionary<string, OverlayId>();

        public readonly Dictionary<OverlayId, Node> Nodes = new Dictionary<OverlayId, Node>();
        public readonly Dictionary<OverlayId, List<NodeTask>> Tasks = new Dictionary<OverlayId, List<NodeTask>>();
        public readonly Dictionary<OverlayId, Customer> Customers = new Dictionary<OverlayId, Customer>();
        public readonly Dictionary<ulong, FolderState> Folders = new Dictionary<ulong, FolderState>();
        public readonly Dictionary<ulong, Upload> Uploads = new Dictionary<ulong, Upload>();
        public readonly Dictionary<ulong, BlockState> Blocks = new Dictionary<ulong, BlockState>();

        /// <summary>Fragment positions of each block that downloaders reported lost: what recovery rebuilds.</summary>
        public readonly Dictionary<ulong, HashSet<byte>> Lost = new Dictionary<ulong, HashSet<byte>>();

        /// <summary>Log uploads by "node/name": null once authorized, the bytes once put.</summary>
        public readonly Dictionary<string, byte[]> Logs = new Dictionary<string, byte[]>();

        public readonly List<BcheckReport> BcheckReports = new List<BcheckReport>();
        /// <summary>The service's contribution policy: 1 Mbit/s per TB contributed, at least 256 kbit/s and 1 GiB.</summary>
        public readonly ThrottleConstants Throttle = new ThrottleConstants
        {
            BpsPerContributionByte = 1e-6, MinimumBitRate = 256000, MinimumPledge = 1L << 30,
        };

        public ulong NextId()
        {
            return ++lastId;
        }
    }

    public sealed class FolderState
    {
        public Folder Folder;
        public OverlayId Organization;
        public readonly Dictionary<string, ItemMetadata> Items = new Dictionary<string, ItemMetadata>(StringComparer.Ordinal);
        public ReplicaId Replica;
        public ulong Tick;
        public SyncSummary Knowledge;
        public SyncSessionMetrics Metrics;
    }

    public sealed class Upload
    {
        public ulong Id;
        public string Path;
        public readonly SortedDictionary<uint, ulong> Blocks = new SortedDictionary<uint, ulong>();
    }

    public sealed class BlockState
    {
        public FileBlock Block;
        public ulong CommitToken;

        /// <summary>The storage nodes answered as targets, by target id, for the current commit token.</summary>
        public Dictionary<int, OverlayId> Targets = new Dictionary<int, OverlayId>();

        /// <summary>The storage node holding each placed fragment.</summary>
        public readonly Dictionary<byte, OverlayId> Holders = new Dictionary<byte, OverlayId>();
    }
}
