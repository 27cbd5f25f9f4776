/*
 * Mutable settings holder for quota and storage limits, mostly paired by whether the account is
 * contributing; nothing checks that minimums stay below maximums.
 */
namespace Velvarel.Control.Client.Model
{
    public class FreePolicyConfigSettings
    {
        public ulong BaseQuotaWhenNotContributing { get; set; }
        public ulong BaseQuotaWhenContributing { get; set; }
        public ulong MinimumContributionRequired { get; set; }
        public ulong MaximumContributionAllowed { get; set; }
        /// <summary>
        /// This is the only signed field; the ulong fields beside it cannot hold negative values.
        /// </summary>
        public int FreeAccountTrainingPeriod { get; set; }
        public ulong StoragePerCreditWhenContributing { get; set; }
        public ulong StoragePerCreditWhenNotContributing { get; set; }
        public ulong MaxFreeStorageWhenContributing { get; set; }
        public ulong MaxFreeStorageWhenNotContributing { get; set; }
    }
}
