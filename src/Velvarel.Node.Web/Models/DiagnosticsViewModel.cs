namespace Velvarel.Node.Web.Models
{
    /// <summary>
    /// View model for the diagnostics page. Every property has an internal setter, so only code in
    /// this assembly fills these values in.
    /// </summary>
    public class DiagnosticsViewModel : MasterViewModel
    {
        #region Properties

        /// <summary>
        /// Number of folders which are being sync'd
        /// </summary>
        public int NumberOfFoldersBeingSyncd { get; internal set; }

        /// <summary>
        /// Number of files which are being sync'd
        /// </summary>
        public int NumberOfFilesBeingSyncd { get; internal set; }

        /// <summary>
        /// Total amount being sync'd up
        /// </summary>
        public long TotalAmountOfSyncingData { get; internal set; }

        /// <summary>
        /// Amount of storage that this node is currently contributing to the access network
        /// </summary>
        public long AmountOfContributedStorageUsed { get; internal set; }

        /// <summary>
        /// The last time the node checked in
        /// </summary>
        public string LastHeartBeat { get; internal set; }

        #endregion

    }
}
