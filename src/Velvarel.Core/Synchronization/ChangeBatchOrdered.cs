using System.Collections.Generic;
using Velvarel.Core.Serialization;

namespace Velvarel.Core.Synchronization
{
    [ModelSerializable]
    public class ChangeBatchOrdered
    {
        /// <summary>
        /// Both start empty rather than null, so ToString and TranslateTo work on an empty batch.
        /// </summary>
        public ChangeBatchOrdered()
        {
            BatchSummary = new SyncSummary();
            Changes = new List<ItemVersion>();
        }

        /// <summary>
        /// Gets or sets the ID of the first change in the batch (or default if none).
        /// </summary>
        public ItemId StartingId { get; set; }

        /// <summary>
        /// Gets or sets the ID of the last change in the batch (or default if none).
        /// </summary>
        public ItemId EndingId { get; set; }

        /// <summary>
        /// Gets or sets a list of the changes to be transferred as part of this batch.
        /// </summary>
        public IList<ItemVersion> Changes { get; set; }

        /// <summary>
        /// Gets or sets a summary of all changes made on this replica up to the end of this batch.
        /// </summary>
        public SyncSummary BatchSummary { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this is the last batch.
        /// </summary>
        public bool IsLastBatch { get; set; }

        public override string ToString()
        {
            return string.Format("{0} to {1} {2} changes.", StartingId, EndingId, Changes.Count);
        }

        /// <summary>
        /// Rewrites the batch in place into the target's replica keys. Each change version is
        /// translated from the old BatchSummary, so BatchSummary is replaced only after the loop.
        /// </summary>
        internal void TranslateTo(SyncSummary target)
        {
            SyncSummary targetBatch = BatchSummary.TranslateTo(target);
            foreach (ItemVersion itemVersion in Changes)
            {
                itemVersion.ChangeVersion = BatchSummary.TranslateTo(itemVersion.ChangeVersion, targetBatch);
                // Changes without their own summary keep a null ItemSummary.
                if (itemVersion.ItemSummary != null)
                {
                    itemVersion.ItemSummary = itemVersion.ItemSummary.TranslateTo(target);
                }
            }

            BatchSummary = targetBatch;
        }
    }
}
