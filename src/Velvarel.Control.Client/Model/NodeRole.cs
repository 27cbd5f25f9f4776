namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Specifies the bits available in the network for the node.
    /// </summary>
    public enum NodeRole : byte
    {
        /// <summary>
        /// Node only handles sync/backup traffic, no download block requests.
        /// </summary>
        SyncOnly = 0,
        /// <summary>
        /// Node is only used for block downloads/optimistic/pessimistic recovery, supports token overdraft
        /// </summary>
        ContributionOnly,
        /// <summary>
        /// Node will both sync files for customers in addition to participate in the block transaction economy
        /// </summary>
        SyncAndContribution,
        /// <summary>
        /// Sync is 0; Contribute and ContributeOnly are 1; SyncAndContribute and Standard are 2.
        /// Zero, the default, is SyncOnly.
        /// </summary>
        Sync = SyncOnly,
        Contribute = ContributionOnly,
        ContributeOnly = ContributionOnly,
        SyncAndContribute = SyncAndContribution,
        Standard = SyncAndContribution
    }
}
