namespace Velvarel.Control.Client.Model
{
    using System;
    using Velvarel.Core;

    /// <summary>
    /// Holds one node's contribution statistics. Counters (received, successful, ignored, failed,
    /// bytes) are summed by Add and reversed by Subtract. Point-in-time values (NodeId,
    /// RunningTimeSeconds, in-progress counts, HTTP averages, port status and device counts) are
    /// only copied by the copy constructor, and neither Add nor Subtract changes them.
    /// </summary>
    public class ContributionMetrics
    {
        /// <summary>
        /// Used only by Subtract, to warn about counters that went negative.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ContributionMetrics));

        /// <summary>
        /// Every counter starts at zero, so calling Add on a fresh instance yields exactly the
        /// values added.
        /// </summary>
        public ContributionMetrics()
        {
        }

        /// <summary>
        /// Builds a copy in two steps: point-in-time values are assigned directly, then the
        /// counters are summed onto this instance's zeros. LastReported is not among the copied
        /// values, so the copy keeps default(DateTime). A null argument throws
        /// NullReferenceException on the first property read.
        /// </summary>
        public ContributionMetrics(ContributionMetrics metrics)
        {
            this.NodeId = metrics.NodeId;
            this.RunningTimeSeconds = metrics.RunningTimeSeconds;
            this.GetsInProgress = metrics.GetsInProgress;
            this.PutsInProgress = metrics.PutsInProgress;
            this.HttpAverageQueueTime = metrics.HttpAverageQueueTime;
            this.HttpAverageProcessingTime = metrics.HttpAverageProcessingTime;
            this.HttpThreadsPerRequest = metrics.HttpThreadsPerRequest;
            this.EnablePortSuccess = metrics.EnablePortSuccess;
            this.EnablePortFailed = metrics.EnablePortFailed;
            this.EnablePortConflict = metrics.EnablePortConflict;
            this.EnablePortPrivateNetwork = metrics.EnablePortPrivateNetwork;
            this.EnablePortNoDevices = metrics.EnablePortNoDevices;
            this.UpnpDeviceCount = metrics.UpnpDeviceCount;
            this.PmpDeviceCount = metrics.PmpDeviceCount;

            // Add touches no point-in-time values, so running it after the assignments above does
            // not overwrite them. Any counter left out of Add is also left out of the copy.
            this.Add(metrics);
        }

        /// <summary>
        /// Seed authority overlay ID. OverlayId.BlockServer for thick clients.
        /// </summary>
        public OverlayId NodeId { get; set; }

        /// <summary>
        /// The number of block gets requests made
        /// </summary>
        public int GetsReceived { get; set; }

        /// <summary>
        /// The number of block gets requests in progress
        /// </summary>
        public int GetsInProgress { get; set; }

        /// <summary>
        /// The number of block gets requests successfully completed
        /// </summary>
        public int GetsSuccessful { get; set; }

        /// <summary>
        /// Total bytes transferred for block gets
        /// </summary>
        public long GetsBytesTransferred { get; set; }

        /// <summary>
        /// The number of block put requests made
        /// </summary>
        public int PutsReceived { get; set; }

        /// <summary>
        /// The number of block put requests in progress
        /// </summary>
        public int PutsInProgress { get; set; }

        /// <summary>
        /// The number of block put requests ignored
        /// </summary>
        public int PutsIgnored { get; set; }

        /// <summary>
        /// The number of block put requests successfully completed
        /// </summary>
        public int PutsSuccessful { get; set; }

        /// <summary>
        /// Total bytes transferred for block puts
        /// </summary>
        public long PutsBytesTransferred { get; set; }

        /// <summary>
        /// The amount of time the seed authority has been running
        /// </summary>
        public double RunningTimeSeconds { get; set; }

        /// <summary>
        /// The last time the metrics were accumulated
        /// </summary>
        public DateTime LastReported { get; set; }

        /// <summary>
        /// The number of all http requests made
        /// </summary>
        public long HttpTotalRequests { get; set; }

        /// <summary>
        /// The number of http requests successfully handled
        /// </summary>
        public long HttpTotalRequestsSuccessful { get; set; }

        /*
         * HTTP Requests
         * 
         * Busy - when to many http request are being serviced and another is made this request is rejected. This happens
         *        before the http response is obtained. This includes only GET and PUT block requests
         * Failed - a request that failed to be received or handled
         * Aborted - a request where the connection is abruptly terminated by the client. Analysis shows this to be the result
         *           when the client cancels a request.
         * Drained - some http responses are data that must be drained from the response stream. So that the HttpResponse object
         *           can be closed. This is it's left over data.
         */

        /// <summary>
        /// The number of all http requests made that we're rejected for being too busy
        /// </summary>
        public long HttpTotalRequestsBusy { get; set; }

        /// <summary>
        /// The number of all http requests that failed to be received/handled
        /// </summary>
        public long HttpTotalRequestsFailed { get; set; }

        /// <summary>
        /// The number of all http requests that were aborted
        /// </summary>
        public long HttpTotalRequestsAborted { get; set; }

        /// <summary>
        /// The number of http requests that must be drained before the response is dumped
        /// </summary>
        public long HttpTotalRequestsDrained { get; set; }

        /// <summary>
        /// The number of bytes drained in conjunction with HttpTotalRequestsDrained
        /// </summary>
        public long HttpTotalBytesDrained { get; set; }

        /// <summary>
        /// The average amount of time consumed from when the http acceptor obtains the request until it hands it off
        /// to a thread for processing
        /// </summary>
        public double HttpAverageQueueTime { get; set; }

        /// <summary>
        /// The average amount of time consumed from when the http request is handed off to the thread for processing until it is finished
        /// </summary>
        public double HttpAverageProcessingTime { get; set; }

        /* Request (All requests) */

        /// <summary>
        /// The number of availability gets received (Availability)
        /// </summary>
        public long GetAvailabilityRequests { get; set; }

        /// <summary>
        /// The number of availability get bytes transferred (Availability)
        /// </summary>
        public long GetAvailabilityBytesTransferred { get; set; }

        /// <summary>
        /// The number of get block recovery requests received (Get Block Recovery)
        /// </summary>
        public long GetBlockRecoveryRequests { get; set; }

        /// <summary>
        /// The number of block recovery bytes retrieved (Get Block Recovery)
        /// </summary>
        public long GetBlockRecoveryBytesTransferred { get; set; }

        /// <summary>
        /// The number of sync get requests received (Sync)
        /// </summary>
        public long GetSyncRequests { get; set; }

        /// <summary>
        /// The number of bytes retrieved for sync get requests received (Sync)
        /// </summary>
        public long GetSyncBytesTransferred { get; set; }

        /// <summary>
        /// The number of availability puts requests received (Availability)
        /// </summary>
        public long PutAvailabilityRequests { get; set; }

        /// <summary>
        /// The number of bytes in transferred in put availability requests received (Availability)
        /// </summary>
        public long PutAvailabilityBytesTransferred { get; set; }

        /// <summary>
        /// The number of block recovery requests received (Block Recovery)
        /// </summary>
        public long PutBlockRecoveryRequests { get; set; }

        /// <summary>
        /// The number of bytes in transferred in block recovery requests received (Block Recovery)
        /// </summary>
        public long PutBlockRecoveryBytesTransferred { get; set; }

        /// <summary>
        /// The number of overflow block recovery requests received (Block Recovery)
        /// </summary>
        public long PutBlockRecoveryOverflowRequests { get; set; }

        /// <summary>
        /// The number of bytes in tranfered in overflow block recovery requests received (Block Recovery)
        /// </summary>
        public long PutBlockRecoveryOverflowBytesTransferred { get; set; }

        /// <summary>
        /// The number of file recovery requests received (File Recovery)
        /// </summary>
        public long PutFileRecoveryRequests { get; set; }

        /// <summary>
        /// The number of bytes in transfered in file recovery requests received (File Recovery) 
        /// </summary>
        public long PutFileRecoveryBytesTransferred { get; set; }

        /// <summary>
        /// The number of overflow file recovery requests received (File Recovery)
        /// </summary>
        public long PutFileRecoveryOverflowRequests { get; set; }

        /// <summary>
        /// The number of bytes in transfered in overflow file recovery requests received (File Recovery)
        /// </summary>
        public long PutFileRecoveryOverflowBytesTransferred { get; set; }

        /// <summary>
        /// The number of seed placement requests received
        /// </summary>
        public long PutSeedPlacementRequests { get; set; }

        /// <summary>
        /// The number of bytes in transfered in seed placement requests received
        /// </summary>
        public long PutSeedPlacementBytesTransferred { get; set; }

        /// <summary>
        /// The number of sync put requests received (Sync)
        /// </summary>
        public long PutSyncRequests { get; set; }

        /// <summary>
        /// The number of syn bytes in transfered in put sync requests received (Sync)
        /// </summary>
        public long PutSyncBytesTransferred { get; set; }

        /// <summary>
        /// The number of overflow sync put requests received (Sync)
        /// </summary>
        public long PutSyncOverflowRequests { get; set; }

        /// <summary>
        /// The number of bytes in transfered in overflow sync put requests received (Sync)
        /// </summary>
        public long PutSyncOverflowBytesTransferred { get; set; }

        /// <summary>
        /// The average number of threads the http service was using to handle the number of active requests
        /// </summary>
        public double HttpThreadsPerRequest { get; set; }

        /* Bandwith Check Detail */

        /// <summary>
        /// The number of bandwidth tests received
        /// </summary>
        public int BcheckTestsReceived { get; set; }

        /// <summary>
        /// The number of bandwidth tests successfully completed
        /// </summary>
        public int BcheckTestsSuccessful { get; set; }

        /// <summary>
        /// The number of bandwidth tests that were ignored because there was no endpoint to acceptor the request
        /// </summary>
        public int BcheckTestsNoEndpoint { get; set; }

        /// <summary>
        /// Number of times the put bandwidth test of the bandwidth test fails. This includes the scenario
        /// where the target node is running at capacity
        /// </summary>
        public int BcheckTestsPutFailed { get; set; }

        /// <summary>
        /// Number of times the get bandwidth test of the bandwidth test fails. This includes the scenario
        /// where the target node is running at capacity
        /// </summary>
        public int BcheckTestsGetFailed { get; set; }

        /// <summary>
        /// Number of times the seed authority failes to report the bandwidth test
        /// </summary>
        public int BcheckTestsFailedReport { get; set; }

        /* Recover Blocks Detail */

        /// <summary>
        /// Number of block recovery requests received
        /// </summary>
        public int RecoverBlocksReceived { get; set; }

        /// <summary>
        /// Number of errors attempting to recover blocks
        /// </summary>
        public int RecoverBlockErrors { get; set; }

        /// <summary>
        /// Number of block recoveries ignored due to being run out-of-band
        /// </summary>
        public int RecoverBlocksIgnored { get; set; }

        /// <summary>
        /// Number of block recoveries cancelled before completed
        /// </summary>
        public int RecoverBlocksCancelled { get; set; }

        /// <summary>
        /// Number of block recoveries completed successfully
        /// </summary>
        public int RecoverBlocksSuccessful { get; set; }

        /// <summary>
        /// Number of block recoveries requests for blocks that weren't needed
        /// </summary>
        public int RecoverBlocksNotNeeded { get; set; }

        /// <summary>
        /// Number of fragments repaired during block recovery
        /// </summary>
        public int RecoverBlocksFragmentsRepaired { get; set; }

        /* Port Status */
        /*  Port mapping status
         * ---------------------
         *  Success -         200 OK (port mapping was already enabled)
         *  Failed -          415 Unsupported Media Type (port mapping doesn't work due to unsupported UPnP device)
         *  Conflict -        409 Conflict (port already in use)
         *  PrivateNetwork -  417 Expectation Failed (we're on a private network)
         *  No devices -      503 Service Unavailable (we didn't find any NAT-supporting device)
        */

        public bool EnablePortSuccess { get; set; }

        public bool EnablePortFailed { get; set; }

        public bool EnablePortConflict { get; set; }

        public bool EnablePortPrivateNetwork { get; set; }

        public bool EnablePortNoDevices { get; set; }

        /// <summary>
        /// This is a byte, so it ranges from 0 to 255. The copy constructor copies it, but Add and
        /// Subtract do not sum it.
        /// </summary>
        public byte UpnpDeviceCount { get; set; }

        public byte PmpDeviceCount { get; set; }

        /// <summary>
        /// Adds every counter of metrics to this instance. LastReported and the point-in-time
        /// values are unchanged, so callers must set them separately. In an unchecked context the
        /// int counters wrap past int.MaxValue instead of throwing. The long byte totals have far
        /// more headroom. A null argument throws NullReferenceException.
        /// </summary>
        internal void Add(ContributionMetrics metrics)
        {
            // For example, GetsReceived 10 plus 4 from metrics gives 14, while GetsInProgress
            // stays as it was.
            this.GetsReceived += metrics.GetsReceived;
            this.GetsSuccessful += metrics.GetsSuccessful;
            this.GetsBytesTransferred += metrics.GetsBytesTransferred;
            this.PutsReceived += metrics.PutsReceived;
            this.PutsIgnored += metrics.PutsIgnored;
            this.PutsSuccessful += metrics.PutsSuccessful;
            this.PutsBytesTransferred += metrics.PutsBytesTransferred;

            // The successful, aborted, busy, failed and drained counts are each summed on their
            // own. HttpTotalRequests is summed directly and is not recomputed from them.
            this.HttpTotalRequests += metrics.HttpTotalRequests;
            this.HttpTotalRequestsSuccessful += metrics.HttpTotalRequestsSuccessful;
            this.HttpTotalRequestsAborted += metrics.HttpTotalRequestsAborted;
            this.HttpTotalRequestsBusy += metrics.HttpTotalRequestsBusy;
            this.HttpTotalRequestsFailed += metrics.HttpTotalRequestsFailed;
            this.HttpTotalRequestsDrained += metrics.HttpTotalRequestsDrained;
            this.HttpTotalBytesDrained += metrics.HttpTotalBytesDrained;

            // These are the per-request-type counts and byte totals, listed Get before Put.
            // Subtract must list exactly the same fields, so that Add followed by Subtract of the
            // same metrics leaves every counter unchanged.
            this.GetAvailabilityRequests += metrics.GetAvailabilityRequests;
            this.GetAvailabilityBytesTransferred += metrics.GetAvailabilityBytesTransferred;
            this.GetBlockRecoveryRequests += metrics.GetBlockRecoveryRequests;
            this.GetBlockRecoveryBytesTransferred += metrics.GetBlockRecoveryBytesTransferred;
            this.GetSyncRequests += metrics.GetSyncRequests;
            this.GetSyncBytesTransferred += metrics.GetSyncBytesTransferred;
            this.PutAvailabilityRequests += metrics.PutAvailabilityRequests;
            this.PutAvailabilityBytesTransferred += metrics.PutAvailabilityBytesTransferred;
            this.PutBlockRecoveryRequests += metrics.PutBlockRecoveryRequests;
            this.PutBlockRecoveryBytesTransferred += metrics.PutBlockRecoveryBytesTransferred;
            this.PutBlockRecoveryOverflowRequests += metrics.PutBlockRecoveryOverflowRequests;
            this.PutBlockRecoveryOverflowBytesTransferred += metrics.PutBlockRecoveryOverflowBytesTransferred;
            this.PutFileRecoveryRequests += metrics.PutFileRecoveryRequests;
            this.PutFileRecoveryBytesTransferred += metrics.PutFileRecoveryBytesTransferred;
            this.PutFileRecoveryOverflowRequests += metrics.PutFileRecoveryOverflowRequests;
            this.PutFileRecoveryOverflowBytesTransferred += metrics.PutFileRecoveryOverflowBytesTransferred;
            this.PutSeedPlacementRequests += metrics.PutSeedPlacementRequests;
            this.PutSeedPlacementBytesTransferred += metrics.PutSeedPlacementBytesTransferred;
            this.PutSyncRequests += metrics.PutSyncRequests;
            this.PutSyncBytesTransferred += metrics.PutSyncBytesTransferred;
            this.PutSyncOverflowRequests += metrics.PutSyncOverflowRequests;
            this.PutSyncOverflowBytesTransferred += metrics.PutSyncOverflowBytesTransferred;

            // The bandwidth check and block recovery counters are ints, like the gets and puts
            // request counts above. The HTTP and per-type counters are longs.
            this.BcheckTestsReceived += metrics.BcheckTestsReceived;
            this.BcheckTestsSuccessful += metrics.BcheckTestsSuccessful;
            this.BcheckTestsNoEndpoint += metrics.BcheckTestsNoEndpoint;
            this.BcheckTestsPutFailed += metrics.BcheckTestsPutFailed;
            this.BcheckTestsGetFailed += metrics.BcheckTestsGetFailed;
            this.BcheckTestsFailedReport += metrics.BcheckTestsFailedReport;

            this.RecoverBlocksReceived += metrics.RecoverBlocksReceived;
            this.RecoverBlocksSuccessful += metrics.RecoverBlocksSuccessful;
            this.RecoverBlocksCancelled += metrics.RecoverBlocksCancelled;
            this.RecoverBlocksFragmentsRepaired += metrics.RecoverBlocksFragmentsRepaired;
            this.RecoverBlocksIgnored += metrics.RecoverBlocksIgnored;
            this.RecoverBlocksNotNeeded += metrics.RecoverBlocksNotNeeded;
            this.RecoverBlockErrors += metrics.RecoverBlockErrors;
        }

        /// <summary>
        /// This is the inverse of Add over the same counters. Subtracting an earlier snapshot from
        /// a later one leaves what was added in between: for example, GetsReceived 14 minus 10
        /// gives 4. Point-in-time values and LastReported are untouched.
        /// </summary>
        internal void Subtract(ContributionMetrics metrics)
        {
            // All subtractions finish before any check runs, so every warning below reports the
            // final value of its field.
            this.GetsReceived -= metrics.GetsReceived;
            this.GetsSuccessful -= metrics.GetsSuccessful;
            this.GetsBytesTransferred -= metrics.GetsBytesTransferred;
            this.PutsReceived -= metrics.PutsReceived;
            this.PutsIgnored -= metrics.PutsIgnored;
            this.PutsSuccessful -= metrics.PutsSuccessful;
            this.PutsBytesTransferred -= metrics.PutsBytesTransferred;

            this.HttpTotalRequests -= metrics.HttpTotalRequests;
            this.HttpTotalRequestsSuccessful -= metrics.HttpTotalRequestsSuccessful;
            this.HttpTotalRequestsAborted -= metrics.HttpTotalRequestsAborted;
            this.HttpTotalRequestsBusy -= metrics.HttpTotalRequestsBusy;
            this.HttpTotalRequestsFailed -= metrics.HttpTotalRequestsFailed;
            this.HttpTotalRequestsDrained -= metrics.HttpTotalRequestsDrained;
            this.HttpTotalBytesDrained -= metrics.HttpTotalBytesDrained;

            this.GetAvailabilityRequests -= metrics.GetAvailabilityRequests;
            this.GetAvailabilityBytesTransferred -= metrics.GetAvailabilityBytesTransferred;
            this.GetBlockRecoveryRequests -= metrics.GetBlockRecoveryRequests;
            this.GetBlockRecoveryBytesTransferred -= metrics.GetBlockRecoveryBytesTransferred;
            this.GetSyncRequests -= metrics.GetSyncRequests;
            this.GetSyncBytesTransferred -= metrics.GetSyncBytesTransferred;
            this.PutAvailabilityRequests -= metrics.PutAvailabilityRequests;
            this.PutAvailabilityBytesTransferred -= metrics.PutAvailabilityBytesTransferred;
            this.PutBlockRecoveryRequests -= metrics.PutBlockRecoveryRequests;
            this.PutBlockRecoveryBytesTransferred -= metrics.PutBlockRecoveryBytesTransferred;
            this.PutBlockRecoveryOverflowRequests -= metrics.PutBlockRecoveryOverflowRequests;
            this.PutBlockRecoveryOverflowBytesTransferred -= metrics.PutBlockRecoveryOverflowBytesTransferred;
            this.PutFileRecoveryRequests -= metrics.PutFileRecoveryRequests;
            this.PutFileRecoveryBytesTransferred -= metrics.PutFileRecoveryBytesTransferred;
            this.PutFileRecoveryOverflowRequests -= metrics.PutFileRecoveryOverflowRequests;
            this.PutFileRecoveryOverflowBytesTransferred -= metrics.PutFileRecoveryOverflowBytesTransferred;
            this.PutSeedPlacementRequests -= metrics.PutSeedPlacementRequests;
            this.PutSeedPlacementBytesTransferred -= metrics.PutSeedPlacementBytesTransferred;
            this.PutSyncRequests -= metrics.PutSyncRequests;
            this.PutSyncBytesTransferred -= metrics.PutSyncBytesTransferred;
            this.PutSyncOverflowRequests -= metrics.PutSyncOverflowRequests;
            this.PutSyncOverflowBytesTransferred -= metrics.PutSyncOverflowBytesTransferred;

            this.BcheckTestsReceived -= metrics.BcheckTestsReceived;
            this.BcheckTestsSuccessful -= metrics.BcheckTestsSuccessful;
            this.BcheckTestsNoEndpoint -= metrics.BcheckTestsNoEndpoint;
            this.BcheckTestsPutFailed -= metrics.BcheckTestsPutFailed;
            this.BcheckTestsGetFailed -= metrics.BcheckTestsGetFailed;
            this.BcheckTestsFailedReport -= metrics.BcheckTestsFailedReport;

            this.RecoverBlocksReceived -= metrics.RecoverBlocksReceived;
            this.RecoverBlocksSuccessful -= metrics.RecoverBlocksSuccessful;
            this.RecoverBlocksCancelled -= metrics.RecoverBlocksCancelled;
            this.RecoverBlocksFragmentsRepaired -= metrics.RecoverBlocksFragmentsRepaired;
            this.RecoverBlocksIgnored -= metrics.RecoverBlocksIgnored;
            this.RecoverBlocksNotNeeded -= metrics.RecoverBlocksNotNeeded;
            this.RecoverBlockErrors -= metrics.RecoverBlockErrors;

            // Anything that should never be below zero should be underflow checked.
            if (this.GetsReceived < 0)
            {
                // A negative result is only logged. It is never clamped or thrown, so the negative
                // value stays in the field for callers to read. For example, GetsReceived 5 minus
                // 8 logs "GetsReceived=-3. Subtracted=8". The value before subtracting is the sum
                // of the two logged numbers, here 5.
                log.WarnFormat("Negative metric: GetsReceived={0}. Subtracted={1}", this.GetsReceived, metrics.GetsReceived);
            }

            if (this.GetsSuccessful < 0)
            {
                log.WarnFormat("Negative metric: GetsSuccessful={0}. Subtracted={1}", this.GetsSuccessful, metrics.GetsSuccessful);
            }

            if (this.GetsBytesTransferred < 0)
            {
                log.WarnFormat("Negative metric: GetsBytesTransferred={0}. Subtracted={1}", this.GetsBytesTransferred, metrics.GetsBytesTransferred);
            }

            if (this.PutsReceived < 0)
            {
                log.WarnFormat("Negative metric: PutsReceived={0}. Subtracted={1}", this.PutsReceived, metrics.PutsReceived);
            }

            if (this.PutsIgnored < 0)
            {
                log.WarnFormat("Negative metric: PutsIgnored={0}. Subtracted={1}", this.PutsIgnored, metrics.PutsIgnored);
            }

            if (this.PutsSuccessful < 0)
            {
                log.WarnFormat("Negative metric: PutsSuccessful={0}. Subtracted={1}", this.PutsSuccessful, metrics.PutsSuccessful);
            }

            if (this.PutsBytesTransferred < 0)
            {
                log.WarnFormat("Negative metric: PutsBytesTransferred={0}. Subtracted={1}", this.PutsBytesTransferred, metrics.PutsBytesTransferred);
            }

            // Each counter is checked independently, so one inconsistent snapshot can log several
            // warnings in a single call.
            if (this.HttpTotalRequests < 0)
            {
                log.WarnFormat("Negative metric: HttpTotalRequests={0}. Subtracted={1}", this.HttpTotalRequests, metrics.HttpTotalRequests);
            }

            if (this.HttpTotalRequestsSuccessful < 0)
            {
                log.WarnFormat("Negative metric: HttpTotalRequestsSuccessful={0}. Subtracted={1}", this.HttpTotalRequestsSuccessful, metrics.HttpTotalRequestsSuccessful);
            }

            if (this.HttpTotalRequestsAborted < 0)
            {
                log.WarnFormat("Negative metric: HttpTotalRequestsAborted={0}. Subtracted={1}", this.HttpTotalRequestsAborted, metrics.HttpTotalRequestsAborted);
            }

            if (this.HttpTotalRequestsBusy < 0)
            {
                log.WarnFormat("Negative metric: HttpTotalRequestsBusy={0}. Subtracted={1}", this.HttpTotalRequestsBusy, metrics.HttpTotalRequestsBusy);
            }

            if (this.HttpTotalRequestsFailed < 0)
            {
                log.WarnFormat("Negative metric: HttpTotalRequestsFailed={0}. Subtracted={1}", this.HttpTotalRequestsFailed, metrics.HttpTotalRequestsFailed);
            }

            if (this.HttpTotalRequestsDrained < 0)
            {
                log.WarnFormat("Negative metric: HttpTotalRequestsDrained={0}. Subtracted={1}", this.HttpTotalRequestsDrained, metrics.HttpTotalRequestsDrained);
            }

            if (this.HttpTotalBytesDrained < 0)
            {
                log.WarnFormat("Negative metric: HttpTotalBytesDrained={0}. Subtracted={1}", this.HttpTotalBytesDrained, metrics.HttpTotalBytesDrained);
            }

            if (this.GetAvailabilityRequests < 0)
            {
                log.WarnFormat("Negative metric: GetAvailabilityRequests={0}. Subtracted={1}", this.GetAvailabilityRequests, metrics.GetAvailabilityRequests);
            }

            if (this.GetAvailabilityBytesTransferred < 0)
            {
                log.WarnFormat("Negative metric: GetAvailabilityBytesTransferred={0}. Subtracted={1}", this.GetAvailabilityBytesTransferred, metrics.GetAvailabilityBytesTransferred);
            }

            if (this.GetBlockRecoveryRequests < 0)
            {
                log.WarnFormat("Negative metric: GetBlockRecoveryRequests={0}. Subtracted={1}", this.GetBlockRecoveryRequests, metrics.GetBlockRecoveryRequests);
            }

            if (this.GetBlockRecoveryBytesTransferred < 0)
            {
                log.WarnFormat("Negative metric: GetBlockRecoveryBytesTransferred={0}. Subtracted={1}", this.GetBlockRecoveryBytesTransferred, metrics.GetBlockRecoveryBytesTransferred);
            }

            if (this.GetSyncRequests < 0)
            {
                log.WarnFormat("Negative metric: GetSyncRequests={0}. Subtracted={1}", this.GetSyncRequests, metrics.GetSyncRequests);
            }

            if (this.GetSyncBytesTransferred < 0)
            {
                log.WarnFormat("Negative metric: GetSyncBytesTransferred={0}. Subtracted={1}", this.GetSyncBytesTransferred, metrics.GetSyncBytesTransferred);
            }

            if (this.PutAvailabilityRequests < 0)
            {
                log.WarnFormat("Negative metric: PutAvailabilityRequests={0}. Subtracted={1}", this.PutAvailabilityRequests, metrics.PutAvailabilityRequests);
            }

            if (this.PutAvailabilityBytesTransferred < 0)
            {
                log.WarnFormat("Negative metric: PutAvailabilityBytesTransferred={0}. Subtracted={1}", this.PutAvailabilityBytesTransferred, metrics.PutAvailabilityBytesTransferred);
            }

            if (this.PutBlockRecoveryRequests < 0)
            {
                log.WarnFormat("Negative metric: PutBlockRecoveryRequests={0}. Subtracted={1}", this.PutBlockRecoveryRequests, metrics.PutBlockRecoveryRequests);
            }

            if (this.PutBlockRecoveryBytesTransferred < 0)
            {
                log.WarnFormat("Negative metric: PutBlockRecoveryBytesTransferred={0}. Subtracted={1}", this.PutBlockRecoveryBytesTransferred, metrics.PutBlockRecoveryBytesTransferred);
            }

            if (this.PutBlockRecoveryOverflowRequests < 0)
            {
                log.WarnFormat("Negative metric: PutBlockRecoveryOverflowRequests={0}. Subtracted={1}", this.PutBlockRecoveryOverflowRequests, metrics.PutBlockRecoveryOverflowRequests);
            }

            if (this.PutBlockRecoveryOverflowBytesTransferred < 0)
            {
                log.WarnFormat("Negative metric: PutBlockRecoveryOverflowBytesTransferred={0}. Subtracted={1}", this.PutBlockRecoveryOverflowBytesTransferred, metrics.PutBlockRecoveryOverflowBytesTransferred);
            }

            if (this.PutFileRecoveryRequests < 0)
            {
                log.WarnFormat("Negative metric: PutFileRecoveryRequests={0}. Subtracted={1}", this.PutFileRecoveryRequests, metrics.PutFileRecoveryRequests);
            }

            if (this.PutFileRecoveryBytesTransferred < 0)
            {
                log.WarnFormat("Negative metric: PutFileRecoveryBytesTransferred={0}. Subtracted={1}", this.PutFileRecoveryBytesTransferred, metrics.PutFileRecoveryBytesTransferred);
            }

            if (this.PutFileRecoveryOverflowRequests < 0)
            {
                log.WarnFormat("Negative metric: PutFileRecoveryOverflowRequests={0}. Subtracted={1}", this.PutFileRecoveryOverflowRequests, metrics.PutFileRecoveryOverflowRequests);
            }

            if (this.PutFileRecoveryOverflowBytesTransferred < 0)
            {
                log.WarnFormat("Negative metric: PutFileRecoveryOverflowBytesTransferred={0}. Subtracted={1}", this.PutFileRecoveryOverflowBytesTransferred, metrics.PutFileRecoveryOverflowBytesTransferred);
            }

            if (this.PutSeedPlacementRequests < 0)
            {
                log.WarnFormat("Negative metric: PutSeedPlacementRequests={0}. Subtracted={1}", this.PutSeedPlacementRequests, metrics.PutSeedPlacementRequests);
            }

            if (this.PutSeedPlacementBytesTransferred < 0)
            {
                log.WarnFormat("Negative metric: PutSeedPlacementBytesTransferred={0}. Subtracted={1}", this.PutSeedPlacementBytesTransferred, metrics.PutSeedPlacementBytesTransferred);
            }

            if (this.PutSyncRequests < 0)
            {
                log.WarnFormat("Negative metric: PutSyncRequests={0}. Subtracted={1}", this.PutSyncRequests, metrics.PutSyncRequests);
            }

            if (this.PutSyncBytesTransferred < 0)
            {
                log.WarnFormat("Negative metric: PutSyncBytesTransferred={0}. Subtracted={1}", this.PutSyncBytesTransferred, metrics.PutSyncBytesTransferred);
            }

            if (this.PutSyncOverflowRequests < 0)
            {
                log.WarnFormat("Negative metric: PutSyncOverflowRequests={0}. Subtracted={1}", this.PutSyncOverflowRequests, metrics.PutSyncOverflowRequests);
            }

            if (this.PutSyncOverflowBytesTransferred < 0)
            {
                log.WarnFormat("Negative metric: PutSyncOverflowBytesTransferred={0}. Subtracted={1}", this.PutSyncOverflowBytesTransferred, metrics.PutSyncOverflowBytesTransferred);
            }

            if (this.UpnpDeviceCount < 0)
            {
                log.WarnFormat("Negative metric: UpnpDeviceCount={0}. Subtracted={1}", this.UpnpDeviceCount, metrics.UpnpDeviceCount);
            }

            if (this.PmpDeviceCount < 0)
            {
                log.WarnFormat("Negative metric: PmpDeviceCount={0}. Subtracted={1}", this.PmpDeviceCount, metrics.PmpDeviceCount);
            }

            if (this.BcheckTestsReceived < 0)
            {
                log.WarnFormat("Negative metric: BcheckTestsReceived={0}. Subtracted={1}", this.BcheckTestsReceived, metrics.BcheckTestsReceived);
            }

            if (this.BcheckTestsSuccessful < 0)
            {
                log.WarnFormat("Negative metric: BcheckTestsSuccessful={0}. Subtracted={1}", this.BcheckTestsSuccessful, metrics.BcheckTestsSuccessful);
            }

            if (this.BcheckTestsNoEndpoint < 0)
            {
                log.WarnFormat("Negative metric: BcheckTestsNoEndpoint={0}. Subtracted={1}", this.BcheckTestsNoEndpoint, metrics.BcheckTestsNoEndpoint);
            }

            if (this.BcheckTestsPutFailed < 0)
            {
                log.WarnFormat("Negative metric: BcheckTestsPutFailed={0}. Subtracted={1}", this.BcheckTestsPutFailed, metrics.BcheckTestsPutFailed);
            }

            if (this.BcheckTestsGetFailed < 0)
            {
                log.WarnFormat("Negative metric: BcheckTestsGetFailed={0}. Subtracted={1}", this.BcheckTestsGetFailed, metrics.BcheckTestsGetFailed);
            }

            if (this.BcheckTestsFailedReport < 0)
            {
                log.WarnFormat("Negative metric: BcheckTestsFailedReport={0}. Subtracted={1}", this.BcheckTestsFailedReport, metrics.BcheckTestsFailedReport);
            }

            if (this.RecoverBlocksReceived < 0)
            {
                log.WarnFormat("Negative metric: RecoverBlocksReceived={0}. Subtracted={1}", this.RecoverBlocksReceived, metrics.RecoverBlocksReceived);
            }

            if (this.RecoverBlocksSuccessful < 0)
            {
                log.WarnFormat("Negative metric: RecoverBlocksSuccessful={0}. Subtracted={1}", this.RecoverBlocksSuccessful, metrics.RecoverBlocksSuccessful);
            }

            if (this.RecoverBlocksCancelled < 0)
            {
                log.WarnFormat("Negative metric: RecoverBlocksCancelled={0}. Subtracted={1}", this.RecoverBlocksCancelled, metrics.RecoverBlocksCancelled);
            }

            if (this.RecoverBlocksFragmentsRepaired < 0)
            {
                log.WarnFormat("Negative metric: RecoverBlocksFragmentsRepaired={0}. Subtracted={1}", this.RecoverBlocksFragmentsRepaired, metrics.RecoverBlocksFragmentsRepaired);
            }

            if (this.RecoverBlocksIgnored < 0)
            {
                log.WarnFormat("Negative metric: RecoverBlocksIgnored={0}. Subtracted={1}", this.RecoverBlocksIgnored, metrics.RecoverBlocksIgnored);
            }

            if (this.RecoverBlocksNotNeeded < 0)
            {
                log.WarnFormat("Negative metric: RecoverBlocksNotNeeded={0}. Subtracted={1}", this.RecoverBlocksNotNeeded, metrics.RecoverBlocksNotNeeded);
            }

            if (this.RecoverBlockErrors < 0)
            {
                log.WarnFormat("Negative metric: RecoverBlockErrors={0}. Subtracted={1}", this.RecoverBlockErrors, metrics.RecoverBlockErrors);
            }
        }
    }
}
