/*
 * Carries a batched change request: the item id to start from, the batch size and a sync summary
 * of the target, with Node and Folder registered as known types for the data-contract serializer.
 */
using System.Runtime.Serialization;
using Velvarel.Control.Client.Model.Serializer;
using Velvarel.Core.Serialization;
using Velvarel.Core;
using Velvarel.Core.Synchronization;

namespace Velvarel.Control.Client.Model
{
    [DataContract(Namespace = "http://Velvarel.Control/Model")]
    [KnownType(typeof(Node))]
    [KnownType(typeof(Folder))]
    public class GetChangesParameters
    {
        [DataMember(Order = 1)]
        public ItemId StartingId { get; set; }

        [DataMember(Order = 2)]
        public int BatchSize { get; set; }

        [DataMember(Order = 3)]
        public SyncSummary TargetSummary { get; set; }
    }
}
