/*
 * Builds a plain-text statistics report for a node's contribution service and returns it in reply
 * to HTTP GET requests. The constructor stores the node settings, fragment service, HTTP server,
 * contribution agent and registrar that the report reads from. ProcessRequest rejects every method
 * except GET, then sends the output of GetStatistics as UTF-8 text. GetStatistics reads each
 * collaborator's CurrentStatistics once, reads the static throttles on ContributionHost, and
 * appends the sections in a fixed order. FormatDuration and ThrottleWaiters format elapsed times
 * and throttle waiter counts for those sections.
 */
namespace Velvarel.Storage.Node.Contribution
{
    using System;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.Net;
    using System.Text;
    using Velvarel.Core;
    using Velvarel.Core.Http;
    using Velvarel.Core.Rest;
    using Velvarel.Node;
    using Velvarel.Node.Storage;

    /// <summary>
    /// The statistics service of a node contribution service.
    /// </summary>
    public class StatisticsService : IRestfulService
    {
        private readonly FragmentService fragmentService;
        private readonly HttpServer httpServer;
        private readonly ContributionAgent storageAgent;
        private readonly Registrar registrar;
        private readonly NodeSettings nodeSettings;
        /// <summary>
        /// Set in UTC when the instance is created, so the reported running time counts from
        /// construction of this object.
        /// </summary>
        private readonly DateTime startTime = DateTime.UtcNow;

        /// <summary>
        /// Arguments are stored without null checks, so a null collaborator only fails later, when
        /// GetStatistics dereferences it.
        /// </summary>
        internal StatisticsService(NodeSettings nodeSettings, FragmentService fragmentService, HttpServer httpServer, ContributionAgent storageAgent, Registrar registrar)
        {
            this.nodeSettings = nodeSettings;
            this.fragmentService = fragmentService;
            this.httpServer = httpServer;
            this.storageAgent = storageAgent;
            this.registrar = registrar;
        }

        /// <summary>
        /// Processes an HTTP request to read service statistics.
        /// </summary>
        /// <param name="context">The HTTP context, including the request.</param>
        public void ProcessRequest(HttpContext context)
        {
            // a GET request reads the current statistics.
            if (!context.Request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase))
            {
                // The method is compared case-insensitively, so "get" is accepted. Every other
                // method, HEAD included, gets 501 before any status or header is set.
                throw new HttpException(
                    HttpStatusCode.NotImplemented,
                    string.Format(CultureInfo.InvariantCulture, "don't know how to handle {0} requests.", context.Request.Method));
            }

            // send back fine response.
            context.Response.StatusCode = (int)HttpStatusCode.OK;
            // Status and headers are all set before the body is written.
            context.Response.StatusDescription = "OK";
            ((NameValueCollection)context.Response.Headers)["Content-Type"] = "text/plain";
            // ContentLength must be the encoded byte count rather than the string length, because
            // the two differ as soon as the text holds non-ASCII characters.
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] output = encoding.GetBytes(GetStatistics());
            context.Response.ContentLength = output.Length;
            // The body is written in a single Write, and the using block disposes the output
            // stream once it is done.
            using (System.IO.Stream responseStream = context.Response.OutputStream)
            {
                responseStream.Write(output, 0, output.Length);
            }
        }

        /// <summary>
        /// Formats statistics as plain text.
        /// </summary>
        /// <returns>The plain text format of statistics the service has collected.</returns>
        public string GetStatistics()
        {
            // Three fixed decimals for the second values, so 0.25 seconds prints as "0.250". Like
            // the "#,##0" counts, it uses the current culture's separators.
            const string Double = "F3";
            // Running time is the span from startTime up to the moment the report is built.
            TimeSpan elapsed = DateTime.UtcNow - this.startTime;
            int threadCount = Velvarel.Core.Util.CountThreads();
            FragmentService.Statistics fragmentStatistics = this.fragmentService.CurrentStatistics;

            StringBuilder output = new StringBuilder(8192);
            Version ignore;
            string assemblyVersion;
            // Only the string form of the assembly version is printed, and the Version value is
            // discarded.
            Velvarel.Core.Util.GetAssemblyVersion(out ignore, out assemblyVersion);
            output.AppendFormat("Velvarel Node Contribution Service statistics (v{0})", assemblyVersion);
            output.AppendLine();
            output.AppendLine();
            output.Append("running time: ");
            StatisticsService.FormatDuration(elapsed, output);
            // "#,##0" groups thousands and always shows at least one digit, so 12345 prints as
            // "12,345" under a culture with comma grouping, and 0 prints as "0".
            output.AppendFormat(", threads: {0}.", threadCount.ToString("#,##0"));
            output.AppendLine();

            // dump node information.
            output.AppendFormat("Id: {0}", this.nodeSettings.NodeId);
            output.AppendLine();
            // Both configured capacities are multiplied by 1000 before GetThroughputString turns
            // them into text.
            output.AppendFormat(
                "bandwidth capacity: upload {0}, download {1}",
                Velvarel.Core.Util.GetThroughputString(this.nodeSettings.UploadBandwidthCapacity * 1000),
                Velvarel.Core.Util.GetThroughputString(this.nodeSettings.DownloadBandwidthCapacity * 1000));
            output.AppendLine();
            output.AppendLine();

            // The HTTP statistics are read once here, so every HTTP figure below comes from that
            // single read.
            HttpServer.Statistics httpStatistics = this.httpServer.CurrentStatistics;
            output.AppendLine("http");
            // Shown as current over maximum concurrent requests, followed by the min, max and
            // average processing time in seconds.
            output.AppendFormat(
                "requests in progress: {0}/{1}; seconds processing, min: {2}; max: {3}; avg: {4}.",
                httpStatistics.CurrentRequests.ToString("#,##0"),
                httpStatistics.MaxConcurrentRequests.ToString("#,##0"),
                httpStatistics.ProcessTime.Minimum.TotalSeconds.ToString(Double),
                httpStatistics.ProcessTime.Maximum.TotalSeconds.ToString(Double),
                httpStatistics.ProcessTime.Average.TotalSeconds.ToString(Double));
            output.AppendLine();
            // The same layout for the request queue, covering queued versus the highest queued
            // count and the time spent waiting.
            output.AppendFormat(
                "queued requests: {0}/{1}; seconds in queue, min: {2}; max: {3}; avg: {4}.",
                httpStatistics.QueuedRequests.ToString("#,##0"),
                httpStatistics.MaxRequestsQueued.ToString("#,##0"),
                httpStatistics.QueueTime.Minimum.TotalSeconds.ToString(Double),
                httpStatistics.QueueTime.Maximum.TotalSeconds.ToString(Double),
                httpStatistics.QueueTime.Average.TotalSeconds.ToString(Double));
            output.AppendLine();
            output.AppendFormat(
                "total requests: {0}; successful: {1}; failed: {2}; aborted: {3}; busy: {4}; drained: {5} ({6} bytes).",
                httpStatistics.TotalRequests.ToString("#,##0"),
                httpStatistics.TotalRequestsSuccessful.ToString("#,##0"),
                httpStatistics.TotalRequestsFailed.ToString("#,##0"),
                httpStatistics.TotalRequestsAborted.ToString("#,##0"),
                httpStatistics.TotalRequestsBusy.ToString("#,##0"),
                httpStatistics.TotalRequestsDrained.ToString("#,##0"),
                httpStatistics.TotalBytesDrained.ToString("#,##0"));
            output.AppendLine();
            output.AppendLine();

            // The GET and PUT sections leave their layout to the Print methods of the fragment
            // statistics, which write into the same builder.
            output.AppendLine("GET");
            fragmentStatistics.Get.Print(output);

            output.AppendLine();
            output.AppendLine("PUT");
            fragmentStatistics.Put.Print(output);

            output.AppendLine();
            output.AppendLine("schedule");
            // The registrar's statistics are read inline and printed the same way, under the
            // "schedule" heading.
            this.registrar.CurrentStatistics.Print(output);

            // dump any contention at the agent.
            output.AppendLine();
            output.AppendLine("contention");
            // The download throttle is labelled ingress and the upload throttle egress. Any
            // throttle that is null prints "(unthrottled)" instead of a count.
            output.AppendFormat(
                "ingress: {0}; egress: {1}; disk: {2}.",
                ThrottleWaiters(ContributionHost.DownloadThrottle),
                ThrottleWaiters(ContributionHost.UploadThrottle),
                ThrottleWaiters(ContributionHost.DiskThrottle));
            output.AppendLine();

            // dump confirm service statistics.
            ContributionAgent.Statistics storageStatistics = this.storageAgent.CurrentStatistics;
            output.AppendLine();
            output.AppendLine("confirm");
            output.AppendFormat(
                "batches attempted: {0}; succeeded: {1}; retries: {2}; highest retry count: {3}; current retries waiting: {4}.",
                storageStatistics.ConfirmStatistics.BatchesAttempted.ToString("#,##0"),
                storageStatistics.ConfirmStatistics.BatchesSucceeded.ToString("#,##0"),
                storageStatistics.ConfirmStatistics.RetryCount.ToString("#,##0"),
                storageStatistics.ConfirmStatistics.MaxRetriesPerBatch.ToString("#,##0"),
                storageStatistics.ConfirmStatistics.RetriesWaiting.ToString("#,##0"));
            output.AppendLine();

            // dump import service statistics.
            output.AppendLine();
            output.AppendLine("import");
            output.AppendFormat(
                "fragments imported: {0}; pending: {1}; tentative: {2}; stored: {3}; deleted: {4}.",
                storageStatistics.ImportStatistics.FragmentsImported.ToString("#,##0"),
                storageStatistics.ImportStatistics.ImportsPending.ToString("#,##0"),
                storageStatistics.ImportStatistics.ConfirmResponses.TentativeStoreCount.ToString("#,##0"),
                storageStatistics.ImportStatistics.ConfirmResponses.StoreCount.ToString("#,##0"),
                storageStatistics.ImportStatistics.ConfirmResponses.DeleteCount.ToString("#,##0"));
            output.AppendLine();

            // dump refresh service statistics.
            output.AppendLine();
            output.AppendLine("refresh");
            // A non-null CompletedScanDuration means the last scan has finished, and its length is
            // printed. Otherwise a scan is running and its elapsed time is measured from
            // ScanStartTime.
            if (storageStatistics.RefreshStatistics.CompletedScanDuration != null)
            {
                output.Append("no scan in progress, last scan duration: ");
                // The cast unwraps the value that the condition has already shown to be non-null.
                StatisticsService.FormatDuration((TimeSpan)storageStatistics.RefreshStatistics.CompletedScanDuration, output);
                output.AppendLine(".");
            }
            else
            {
                output.Append("scan duration: ");
                // For example, a scan that started 90 minutes ago prints "scan duration: 1:30:00",
                // followed by the current shard.
                StatisticsService.FormatDuration(DateTime.UtcNow - storageStatistics.RefreshStatistics.ScanStartTime, output);
                output.AppendFormat("; current shard: {0}.", storageStatistics.RefreshStatistics.CurrentShard);
                output.AppendLine();
            }

            // These lines are printed whether or not a scan is in progress.
            output.AppendFormat(
                "refresh responses, stored: {0}; deleted: {1}.",
                storageStatistics.RefreshStatistics.ConfirmResponses.StoreCount.ToString("#,##0"),
                storageStatistics.RefreshStatistics.ConfirmResponses.DeleteCount.ToString("#,##0"));
            output.AppendLine();
            output.AppendFormat(
                "to rename: {0}; success: {1}; failed: {2}",
                storageStatistics.RefreshStatistics.FragmentsToRename.ToString("#,##0"),
                storageStatistics.RefreshStatistics.FragmentRenameSuccesses.ToString("#,##0"),
                storageStatistics.RefreshStatistics.FragmentRenameFailures.ToString("#,##0"));
            output.AppendLine();
            output.AppendFormat(
                "obsolete files: {0}",
                storageStatistics.RefreshStatistics.ObsoleteFilesFound.ToString("#,##0"));
            output.AppendLine();

            // dump seed-placement service statistics.
            output.AppendLine();
            output.AppendLine("seed placement");
            // The current shard is inserted as it stands, with no number format, unlike the counts
            // beside it.
            output.AppendFormat(
                "blocks pending: {0}; placed: {1}; current shard: {2}.",
                storageStatistics.SeedStatistics.BlocksPending.ToString("#,##0"),
                storageStatistics.SeedStatistics.BlocksPlaced.ToString("#,##0"),
                storageStatistics.SeedStatistics.CurrentShard);
            output.AppendLine();
            output.AppendFormat(
                "fragments processed: {0}; deleted: {1}.",
                storageStatistics.SeedStatistics.FragmentsProcessed.ToString("#,##0"),
                storageStatistics.SeedStatistics.DeleteCount.ToString("#,##0"));
            output.AppendLine();
            // Bytes wasted is the BytesTransferredUnnecessarilyCount figure, shown next to the
            // total bytes transferred.
            output.AppendFormat(
                "moves attempted: {0}; succeeded: {1}; duplicated: {2}; skipped: {3}; bytes transferred: {4}; bytes wasted: {5}.",
                storageStatistics.SeedStatistics.AttemptedMoveCount.ToString("#,##0"),
                storageStatistics.SeedStatistics.SuccessfulMoveCount.ToString("#,##0"),
                storageStatistics.SeedStatistics.DuplicateMoveCount.ToString("#,##0"),
                storageStatistics.SeedStatistics.SkippedMoveCount.ToString("#,##0"),
                storageStatistics.SeedStatistics.BytesTransferredCount.ToString("#,##0"),
                storageStatistics.SeedStatistics.BytesTransferredUnnecessarilyCount.ToString("#,##0"));
            output.AppendLine();

            return output.ToString();
        }

        // formats a material time span.
        private static void FormatDuration(TimeSpan duration, StringBuilder formatter)
        {
            // A day prefix appears only when the span reaches at least one day, with singular and
            // plural forms. 1 day 2 h 3 m 4 s prints "1 day + 2:03:04", 3 days 5 s prints "3 days
            // + 0:00:05", and 45 s prints "0:00:45".
            if (duration.Days > 1)
            {
                formatter.AppendFormat("{0} days + ", duration.Days.ToString("#,##0"));
            }
            else if (duration.Days == 1)
            {
                formatter.Append("1 day + ");
            }

            // Hours are not padded but minutes and seconds are padded to two digits. Fractions of
            // a second are dropped.
            formatter.AppendFormat("{0}:{1}:{2}", duration.Hours, duration.Minutes.ToString("D2"), duration.Seconds.ToString("D2"));
        }

        // gets the count of waiters on the given throttle.
        private static string ThrottleWaiters(TokenBucketBase throttle)
        {
            // A null throttle is reported as a label rather than a count.
            if (throttle == null)
            {
                return "(unthrottled)";
            }

            // The invariant culture is used here, so waiter counts have no group separators,
            // unlike the "#,##0" counts elsewhere in the report.
            return throttle.WaitCount.ToString(CultureInfo.InvariantCulture);
        }
    }
}
