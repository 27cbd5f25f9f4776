/*
 * Three confirm-response counters for tentative stores, stores and deletes, with Clone giving a
 * separate copy and Add summing another instance's counts into this one.
 */
namespace Velvarel.Storage.Node.Contribution
{
    public class ConfirmResponseStatistics
    {
        public ulong TentativeStoreCount { get; set; }
        public ulong StoreCount { get; set; }
        public ulong DeleteCount { get; set; }

        public ConfirmResponseStatistics Clone()
        {
            return new ConfirmResponseStatistics
            {
                TentativeStoreCount = TentativeStoreCount,
                StoreCount = StoreCount,
                DeleteCount = DeleteCount
            };
        }

        /// <summary>
        /// other must not be null; each of its counters is added to the matching one here.
        /// </summary>
        public void Add(ConfirmResponseStatistics other)
        {
            TentativeStoreCount += other.TentativeStoreCount;
            StoreCount += other.StoreCount;
            DeleteCount += other.DeleteCount;
        }
    }
}
