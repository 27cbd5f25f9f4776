/*
 * Holds one sync folder's replica id, tick, summary and timestamps; ToString prints the id, tick
 * and summary separated by spaces.
 */
using System;
using Velvarel.Core.Synchronization;

namespace Velvarel.Node.Sync
{
    class SyncFolder
    {
        public ReplicaId Id { get; set; }
        public UInt64 Tick { get; set; }
        public SyncSummary SyncSummary { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastUpdateTime { get; set; }

        public override string ToString()
        {
            return String.Format("{0} {1} {2}", Id, Tick, SyncSummary);
        }
    }
}
