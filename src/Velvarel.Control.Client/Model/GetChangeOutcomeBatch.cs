/*
 * Wraps a list of item versions with their sync summary and a conflict policy. The default
 * constructor starts with an empty list and a new summary, and the other takes both from an
 * ordered change batch. Neither constructor sets ConflictResolutionPolicy, so it keeps its default
 * until assigned.
 */
using System.Collections.Generic;
using Velvarel.Core.Synchronization;

namespace Velvarel.Control.Client.Model
{
    public class GetChangeOutcomeBatch
    {
        public GetChangeOutcomeBatch()
        {
            BatchSummary = new SyncSummary();
            Changes = new List<ItemVersion>();
        }

        public GetChangeOutcomeBatch(ChangeBatchOrdered batch)
        {
            BatchSummary = batch.BatchSummary;
            Changes = batch.Changes;
        }

        public IList<ItemVersion> Changes { get; set; }
        public SyncSummary BatchSummary { get; set; }
        public ConflictResolutionPolicy ConflictResolutionPolicy { get; set; }
    }
}
