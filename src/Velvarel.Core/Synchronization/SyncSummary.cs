using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Velvarel.Core.Collections;
using Newtonsoft.Json;

namespace Velvarel.Core.Synchronization
{
    [JsonObject(MemberSerialization.OptIn)]
    public partial class SyncSummary
    {
        internal const int ToStringMapCountDetailLimit = 10;
        /// <summary>
        /// Only these two fields are serialized. Each range entry maps the first item id of a range
        /// to the vector for every id up to the next key. Vector keys are replica keys from
        /// replicaMap.
        /// </summary>
        [JsonProperty("replicas")]
        private ReplicaMap replicaMap;
        [JsonProperty("ranges")]
        private RangeMap<ItemId, VersionVector> rangeMap;

        /// <summary>
        /// Given a local replica and a tick for that replica, create a SyncSummary that
        /// is initialized with the specified values. The summary will represent the full range of possible
        /// item ids.
        /// </summary>
        public SyncSummary(ReplicaId replicaId, ulong tick)
        {
            // A fresh map gives this replica key 0, which is the key the vector below and
            // SetLocalTick use.
            this.replicaMap = new ReplicaMap();

            this.rangeMap = new RangeMap<ItemId, VersionVector>();

            this.replicaMap.Add(replicaId);
            // A single range starting at MinValue covers every item id.
            this.rangeMap.Add(ItemId.MinValue, new VersionVector(0, tick));
        }

        /// <summary>
        /// Default constructor. The summary covers all item ids with an empty version vector.
        /// </summary>
        public SyncSummary()
        {
            this.replicaMap = new ReplicaMap();
            this.rangeMap = new RangeMap<ItemId, VersionVector>() { { ItemId.MinValue, new VersionVector() } };
        }

        /// <summary>
        /// The maps are taken as given, without copying, so the result shares them with the caller.
        /// </summary>
        private SyncSummary(ReplicaMap replicaMap, RangeMap<ItemId, VersionVector> rangeMap)
        {
            this.replicaMap = replicaMap;
            this.rangeMap = rangeMap;
        }

        internal ReplicaMap Map { get { return replicaMap; } }
        internal RangeMap<ItemId, VersionVector> Ranges { get { return rangeMap; } }

        /// <summary>
        /// Drops all ranges and restarts with one range for all ids that holds only the local tick.
        /// The replica map is kept.
        /// </summary>
        public void Reset(ulong tick)
        {
            this.rangeMap = new RangeMap<ItemId, VersionVector>();
            this.rangeMap.Add(ItemId.MinValue, new VersionVector(0, tick));
        }

        /// <summary>
        /// Does the summary contain the specified version for the specified item id?
        /// </summary>
        public bool Contains(ItemId itemId, VersionElement version)
        {
            // FindRange gives the vector of the range that holds itemId.
            return rangeMap.FindRange(itemId).Contains(version);
        }

        /// <summary>
        /// Specifies that this summary should definitely not contain any versions of the given item
        /// </summary>
        public void Exclude(ItemId itemId)
        {
            // Example: ranges {Min: V} with Exclude(5) give {Min: V, 5: empty, 6: V}, so only id 5
            // loses its versions. MaxValue has no following id, so only its own entry is set.
            if (itemId == ItemId.MaxValue)
            {
                // Given the max id, we only need to keep track of the single change
                rangeMap[itemId] = new VersionVector();
                return;
            }

            ItemId next = itemId.IncrementByOne();
            var rangeVector = rangeMap.FindRange(next); // "rangeVector" is the vector for items one past the excluded item and is saved before updating the ranges
            // This write must follow the lookup above. Once itemId has its own empty entry,
            // FindRange(next) would return that entry whenever next has none of its own.
            rangeMap[itemId] = new VersionVector();
            rangeMap[next] = rangeVector.Clone();
        }

        /// <summary>
        /// Create a new sync summary that only contains the specific item
        /// </summary>
        public SyncSummary Project(ItemId itemId)
        {
            return Project(itemId, itemId);
        }

        /// <summary>
        /// Create a new sync summary that is the subset of "this" with item ids matching the given range
        /// </summary>
        public SyncSummary Project(ItemId startingId, ItemId endingId, bool isInclusiveUpperBound = true)
        {
            // Ids before startingId map to an empty vector, so the projection holds no versions
            // for them.
            var projectedRanges = new RangeMap<ItemId, VersionVector>() { { ItemId.MinValue, new VersionVector() } }; // initialize with an unsupported sync value

            // add the first version vector before setting individual ranges, because Add() doesn't expect the first element to be added that way 
            var startingRange = rangeMap.FindRange(startingId);
            // startingId opens a range with the vector that covered it, even when it falls inside
            // a range of this map.
            projectedRanges[startingId] = startingRange.Clone();

            // copy over the keys and values
            foreach (var kvp in rangeMap.GetBetween(startingId.IncrementByOne(), endingId))
            {
                // Vectors are cloned so that changes to the projection never reach this summary.
                projectedRanges.Add(kvp.Key, kvp.Value.Clone());
            }

            // in the case where we're counting from the true beginning (1) or we're up to the end (because of closed end range), there's no extra end range to use
            var endingRange = isInclusiveUpperBound ? endingId.IncrementByOne() : endingId;

            // Ids past the range get an empty vector. Example: {Min: V, 7: W} with Project(5, 8)
            // gives {Min: empty, 5: V, 7: W, 9: empty}. When the bound is MaxValue, no closing
            // entry is added.
            if (endingRange != ItemId.MaxValue)
                projectedRanges[endingRange] = new VersionVector();

            // The projection shares this summary's replica map, so a key added through either one
            // shows in both.
            return new SyncSummary(replicaMap, projectedRanges);
        }

        /// <summary>
        /// Merges this sync summary with another
        /// </summary>
        public void Union(SyncSummary other)
        {
            // first accommodate versions that might be represented by a different ID scheme
            if (!object.ReferenceEquals(this.replicaMap, other.replicaMap))
            {
                // A replica that other knows and this map lacks is added under other's key, so
                // other's vectors can be unioned key by key without translation.
                // ApplicationException is thrown if that key already names a different replica, or
                // if the same replica has a different key here.
                foreach (var otherPair in other.replicaMap)
                {
                    uint replicaKey;

                    if (!this.replicaMap.TryGetValue(otherPair.Value, out replicaKey))
                    {
                        ReplicaId dummy; // here just to enable compilation

                        if (this.replicaMap.TryGetValue(otherPair.Key, out dummy))
                        {
                            // This should not happen; if it does, we need to handle it
                            throw new System.ApplicationException(string.Format("The replica map already has an entry for key {0}.", otherPair.Key));
                        }
                        this.replicaMap.Add(otherPair.Key, otherPair.Value);
                    }
                    else if (replicaKey != otherPair.Key)
                    {
                        throw new System.ApplicationException(string.Format("The replica maps for the two sync summaries do not agree on replica id {0}.", otherPair.Value));
                    }
                }
            }
            // do the union in two steps so the keys are only loaded once
            // put the version vectors in a temp dictionary then set them in one loop
            var newRanges = new Dictionary<ItemId, VersionVector>();

            // first union every other range vector into our map...
            foreach (var otherRange in other.rangeMap.Reverse()) // reverse iteration is necessary to properly add vectors that are not adjacent
            {
                ItemId beginItemID;
                VersionVector vector;

                // Each of other's boundaries gets this map's vector at that id joined with other's
                // vector. The second loop does the same for this map's boundaries, so every
                // boundary of either side ends up holding the union.
                rangeMap.FindRange(otherRange.Key, out beginItemID, out vector);

                // The vector is cloned so that neither summary's vector is changed in place.
                var union = vector.Clone();
                union.Union(otherRange.Value);

                // Results go to newRanges rather than rangeMap, so the second loop still reads
                // unchanged vectors and enumerates an unmodified map.
                newRanges[otherRange.Key] = union;
            }

            // ...then union every of our range vectors into the other map
            foreach (var range in rangeMap.Reverse()) // reverse iteration is necessary to properly add vectors that are not adjacent
            {
                ItemId beginItemID;
                VersionVector vector;

                other.rangeMap.FindRange(range.Key, out beginItemID, out vector);

                var union = vector.Clone();
                union.Union(range.Value);

                newRanges[range.Key] = union;
            }

            // set the ranges into our map
            foreach (var range in newRanges)
            {
                rangeMap[range.Key] = range.Value;
            }

            // consolidate the ranges so we don't waste space
            VersionVector lastVector = null;
            // A boundary whose vector equals the previous one adds nothing. For example, {Min: V,
            // 5: V} collapses to {Min: V}. Keys are collected first because the map is being
            // enumerated.
            List<ItemId> markedForDeletion = null;

            foreach(var range in this.rangeMap)
            {
                if (lastVector != null && range.Value.Equals(lastVector))
                {
                    if (markedForDeletion == null)
                        markedForDeletion = new List<ItemId>();

                    markedForDeletion.Add(range.Key);
                }

                lastVector = range.Value;
            }

            if (markedForDeletion != null)
                foreach (var key in markedForDeletion)
                    rangeMap.Remove(key);
        }

        /// <summary>
        /// Sets the tick to the specified value in all vectors
        /// </summary>
        public void SetLocalTick(ulong tick)
        {
            // Overwrites key 0 in every range vector, in place. Key 0 is the key the tick
            // constructor gives the local replica.
            foreach (var pair in rangeMap)
            {
                pair.Value[0] = tick;
            }
        }

        /// <summary>
        /// Detailed summary of the replicas and ranges, limited to a fixed number of entries per map
        /// </summary>
        public override string ToString()
        {
            return ToStringDetailed(ToStringMapCountDetailLimit);
        }

        /// <summary>
        /// Given a replica id, get the uint
        /// </summary>
        public uint GetReplicaKey(ReplicaId replicaId)
        {
            // Throws KeyNotFoundException when the replica is not in the map.
            return replicaMap[replicaId];
        }

        /// <summary>
        /// Checks if this sync summary contains a matching replica id
        /// </summary>
        public bool ContainsReplica(ReplicaId replicaId)
        {
            return replicaMap.Contains(replicaId);
        }

        /// <summary>
        /// This version allows the user to choose how many entries they see for each version vector
        /// </summary>
        public string ToStringDetailed(int? mapCountLimit = default(int?))
        {
            int replicaMapCountToPrint = replicaMap.Count;
            int rangeMapCountToPrint = rangeMap.Count;

            // A null limit prints every entry.
            if (mapCountLimit != null)
            {
                replicaMapCountToPrint = Math.Min(replicaMap.Count, mapCountLimit.Value);
                rangeMapCountToPrint = Math.Min(rangeMap.Count, mapCountLimit.Value);
            }

            // Example: 3 replicas and 20 ranges with a limit of 10 reserve 90 + 150 + 320 = 560
            // characters.
            var builder = new StringBuilder(90 + (replicaMapCountToPrint * 50) + // the size of the replica keys (can be estimated with small numbers)
                (rangeMapCountToPrint * 32)); // the size of the vectors (can be estimated with small numbers)

            ToStringDetailedForMap(builder, replicaMap, "replicas ", "{0}:{1} ", replicaMapCountToPrint);
            ToStringDetailedForMap(builder, rangeMap, "ranges ", "{0} {{{1}}} ", rangeMapCountToPrint);

            return builder.ToString();
        }

        /// <summary>
        /// Get the replica ID for the specified key
        /// </summary>
        internal ReplicaId GetReplicaId(uint replicaKey)
        {
            // Throws KeyNotFoundException for an unknown key.
            return replicaMap[replicaKey];
        }

        /// <summary>
        /// Given a target summary, translate the entire summary into the new target summary
        /// </summary>
        internal SyncSummary TranslateTo(SyncSummary target)
        {
            // This summary's replicas that target lacks are added to target's own map under its
            // next keys, so target is changed.
            foreach (var pair in replicaMap)
            {
                if (!target.replicaMap.Contains(pair.Value))
                    target.replicaMap.Add(pair.Value);
            }


            // Only vector keys change, while boundaries and ticks are copied. Example: a replica
            // with key 0 here and key 2 in target turns {0: 7} into {2: 7}.
            var newSummary = new RangeMap<ItemId, VersionVector>();

            foreach (var pair in rangeMap)
            {
                var newVector = new VersionVector();

                foreach (var element in pair.Value)
                {
                    ReplicaId replicaId = replicaMap[element.Key];
                    newVector[target.replicaMap[replicaId]] = element.Value;
                }

                newSummary.Add(pair.Key, newVector);
            }

            // The result shares target's replica map. This summary is left unchanged.
            return new SyncSummary(target.replicaMap, newSummary);
        }

        /// <summary>
        /// Turn a single version element into its equivalent given a target sync summary
        /// </summary>
        internal VersionElement TranslateTo(VersionElement element, SyncSummary target)
        {
            // Throws KeyNotFoundException if either summary lacks the replica.
            ReplicaId senderId = GetReplicaId(element.Replica);
            uint receiverResolvedElementKey = target.GetReplicaKey(senderId);
            return new VersionElement(receiverResolvedElementKey, element.Tick);
        }

        /// <summary>
        /// Serializes the map to the string builder
        /// </summary>
        private static void ToStringDetailedForMap<TKey, TValue>(StringBuilder builder, IDictionary<TKey, TValue> map, string leadingText, string keyValueTemplate, int countLimit)
        {
            builder.Append(leadingText);

            // Prints the first countLimit entries in the map's enumeration order.
            foreach (var pair in map.Take(countLimit))
            {
                builder.AppendFormat(keyValueTemplate, pair.Key, pair.Value);
            }

            if (map.Count > countLimit)
            {
                builder.AppendFormat("There are {0} items not shown. ", map.Count - countLimit);
            }
        }

        /// <summary>
        /// Two dictionaries are kept in step to give lookup in both directions: one key per replica
        /// and one replica per key. Every add or indexer set raises NextReplicaKey to at least one
        /// past the key written.
        /// </summary>
        internal class ReplicaMap : IDictionary<uint, ReplicaId>
        {
            private readonly Dictionary<uint, ReplicaId> replicaByKey = new Dictionary<uint, ReplicaId>();
            private readonly Dictionary<ReplicaId, uint> replicaById = new Dictionary<ReplicaId, uint>();

            public uint NextReplicaKey { get; set; }

            public int Count { get { return replicaByKey.Count; } }

            public bool IsReadOnly { get { return false; } }

            public ICollection<uint> Keys { get { return replicaByKey.Keys; } }

            public ICollection<ReplicaId> Values { get { return replicaByKey.Values; } }

            public uint this[ReplicaId replicaId]
            {
                get
                {
                    return this.replicaById[replicaId];
                }
                set
                {
                    this.replicaById[replicaId] = value;
                    this.replicaByKey[value] = replicaId;

                    this.NextReplicaKey = Math.Max(this.NextReplicaKey, value + 1); // update the next value, at runtime we shouldn't need this but it makes testing easier
                }
            }

            public ReplicaId this[uint replicaKey]
            {
                get { return this.replicaByKey[replicaKey]; }
                set
                {
                    this.replicaByKey[replicaKey] = value;
                    this.replicaById[value] = replicaKey;
                    this.NextReplicaKey = Math.Max(this.NextReplicaKey, replicaKey + 1); // update the next value, at runtime we shouldn't need this but it makes testing easier
                }
            }

            /// <summary>
            /// NextReplicaKey is not reset here, so keys handed out before Clear are not given out
            /// again.
            /// </summary>
            public void Clear()
            {
                replicaById.Clear();
                replicaByKey.Clear();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() // explicit interface definition
            {
                return this.replicaByKey.GetEnumerator();
            }

            public IEnumerator<KeyValuePair<uint, ReplicaId>> GetEnumerator()
            {
                return this.replicaByKey.GetEnumerator();
            }

            /// <summary>
            /// Adds the specified replica id to the map, automatically using the next key
            /// </summary>
            public void Add(ReplicaId replicaId)
            {
                // A fresh map starts at key 0.
                Add(NextReplicaKey, replicaId);
            }

            public void Add(KeyValuePair<uint, ReplicaId> item)
            {
                Add(item.Key, item.Value);
            }

            /// <summary>
            /// Explicitly sets the specified replica id to the map with the given key, and keeps track of the next key value
            /// </summary>
            public void Add(uint replicaKey, ReplicaId replicaId)
            {
                // Dictionary.Add throws ArgumentException when the replica id or the key is
                // already present.
                this.replicaById.Add(replicaId, replicaKey);
                this.replicaByKey.Add(replicaKey, replicaId);

                this.NextReplicaKey = Math.Max(this.NextReplicaKey, replicaKey + 1); // always track the next key, so that when we serialize the map we keep track of where we are
            }

            /// <summary>
            /// Entries cannot be removed, matched by pair or copied out. These members throw
            /// NotSupportedException.
            /// </summary>
            public bool Remove(uint key)
            {
                throw new NotSupportedException();
            }

            public bool Remove(KeyValuePair<uint, ReplicaId> item)
            {
                throw new NotSupportedException();
            }

            public void CopyTo(KeyValuePair<uint, ReplicaId>[] array, int arrayIndex)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Checks if the map contains the specified replica id
            /// </summary>
            public bool Contains(ReplicaId replicaId)
            {
                return this.replicaById.ContainsKey(replicaId);
            }

            public bool Contains(KeyValuePair<uint, ReplicaId> item)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Checks if the map contains the specified key
            /// </summary>
            public bool ContainsKey(uint replicaKey)
            {
                return this.replicaByKey.ContainsKey(replicaKey);
            }

            /// <summary>
            /// Attempts to get the value by the replica id
            /// </summary>
            public bool TryGetValue(ReplicaId replicaId, out uint replicaKey)
            {
                return this.replicaById.TryGetValue(replicaId, out replicaKey);
            }

            /// <summary>
            /// Attempts to get the value by key
            /// </summary>
            public bool TryGetValue(uint replicaKey, out ReplicaId replicaId)
            {
                return this.replicaByKey.TryGetValue(replicaKey, out replicaId);
            }
        }
    }
}
