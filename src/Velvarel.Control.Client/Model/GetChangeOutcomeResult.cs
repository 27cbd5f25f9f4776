/*
 * Maps each item id to the outcome of its change and is marked for model serialization. The
 * constructor leaves Outcomes null, so it stays null until set, and ToString then reports 0
 * outcomes.
 */
using System.Collections.Generic;
using Velvarel.Core.Serialization;
using Velvarel.Core.Synchronization;
using ItemId = Velvarel.Core.Synchronization.ItemId;

namespace Velvarel.Control.Client.Model
{
    [ModelSerializable]
    public class GetChangeOutcomeResult
    {
        public GetChangeOutcomeResult()
        {
        }

        public IDictionary<ItemId, ItemChangeOutcome> Outcomes { get; set; }
        public override string ToString()
        {
            return string.Format("{0} outcomes.", Outcomes != null ? Outcomes.Count : 0);
        }
    }
}
