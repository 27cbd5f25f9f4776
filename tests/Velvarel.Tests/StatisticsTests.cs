/*
 * Checks that Reset discards earlier samples, so later percentiles come only from samples recorded
 * after it.
 */
using Velvarel.Core.Statistics;
using Xunit;

namespace Velvarel.Tests
{
    public class StatisticsTests
    {
        [Fact]
        public void PercentilesForgetTheSamplesAResetDiscards()
        {
            var statistics = new StatisticsWithPercentile();
            statistics.Record(100);
            statistics.Weight = 4;
            statistics.Record(1);
            statistics.Record(3);
            Assert.Equal(3, statistics.Percentile(1));

            statistics.Reset();
            statistics.Record(2);
            // After Reset, only the sample 2 is held.
            Assert.Equal(2, statistics.Percentile(1));
        }
    }
}
