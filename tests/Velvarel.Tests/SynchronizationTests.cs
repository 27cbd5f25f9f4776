/*
 * Checks the synchronization value types in isolation. It covers ItemId parsing, its byte round
 * trip, ordering and increment. It also covers SyncSummary containment by replica tick, excluding
 * one item, union, projection onto one id, and a Newtonsoft.Json round trip. All tests share one
 * random replica and that replica's item with creation tick 42.
 */
using Newtonsoft.Json;
using Velvarel.Core.Synchronization;
using Xunit;

namespace Velvarel.Tests
{
    public class SynchronizationTests
    {
        /// <summary>
        /// The replica is shared across the class, but each test builds its own summaries, so no
        /// test affects another.
        /// </summary>
        private static readonly ReplicaId Replica = ReplicaId.NewId();
        private static readonly ItemId Item = new ItemId(1, Replica, 42);

        [Fact]
        public void ItemIdsOrderAndRoundTrip()
        {
            ItemId parsed;
            Assert.True(ItemId.TryParse(Item.ToString(), out parsed));
            Assert.Equal(Item, parsed);
            Assert.Equal(Item, new ItemId(Item.GetBytes()));
            Assert.True(Item.CompareTo(Item.IncrementByOne()) < 0);
            // IncrementByOne raises the creation tick, so 42 becomes 43.
            Assert.Equal(43ul, Item.IncrementByOne().CreationTick);
            // MaxValue does not wrap around: incrementing it gives MaxValue again.
            Assert.Equal(ItemId.MaxValue, ItemId.MaxValue.IncrementByOne());
        }

        [Fact]
        public void SummaryContainsTicksUpToItsOwn()
        {
            var summary = new SyncSummary(Replica, 5);

            // Version (0, 5) is within tick 5 while (0, 6) is past it. (1, 1) is not contained
            // even though its tick is only 1.
            Assert.True(summary.Contains(Item, new VersionElement(0, 5)));
            Assert.False(summary.Contains(Item, new VersionElement(0, 6)));
            Assert.False(summary.Contains(Item, new VersionElement(1, 1)));

            // After Exclude, Item is outside the summary at any tick, while the next id still
            // holds up to tick 5.
            summary.Exclude(Item);
            Assert.False(summary.Contains(Item, new VersionElement(0, 1)));
            Assert.True(summary.Contains(Item.IncrementByOne(), new VersionElement(0, 5)));
        }

        [Fact]
        public void UnionMergesVectors()
        {
            var summary = new SyncSummary(Replica, 5);
            summary.Exclude(Item);

            // The union with a tick-9 summary raises every id to tick 9, including the Item that
            // was excluded.
            summary.Union(new SyncSummary(Replica, 9));

            Assert.True(summary.Contains(Item, new VersionElement(0, 9)));
            Assert.True(summary.Contains(ItemId.MaxValue, new VersionElement(0, 9)));
            Assert.False(summary.Contains(Item, new VersionElement(0, 10)));
        }

        [Fact]
        public void ProjectionKeepsOnlyItsRange()
        {
            // Projecting onto Item keeps only that one id, so the next id falls outside.
            var projected = new SyncSummary(Replica, 5).Project(Item);

            Assert.True(projected.Contains(Item, new VersionElement(0, 5)));
            Assert.False(projected.Contains(Item.IncrementByOne(), new VersionElement(0, 5)));
        }

        [Fact]
        public void SummarySurvivesJson()
        {
            var summary = new SyncSummary(Replica, 5);
            summary.Exclude(Item);

            var copy = JsonConvert.DeserializeObject<SyncSummary>(JsonConvert.SerializeObject(summary));

            // Both the replica entry and the excluded item survive serialization.
            Assert.True(copy.ContainsReplica(Replica));
            Assert.False(copy.Contains(Item, new VersionElement(0, 1)));
            Assert.True(copy.Contains(Item.IncrementByOne(), new VersionElement(0, 5)));
        }
    }
}
