/*
 * Fills a diagnostics view model from the node's settings, its sync service metrics and its
 * contribution metrics. The result is either rendered as the diagnostics page (Index) or returned
 * as JSON for polling (GetMetrics). Both actions run the same steps. Metrics calls that return
 * null are replaced with fresh empty metrics objects, so the counts read whatever defaults those
 * objects hold.
 */
using Velvarel.Node.Web.Models;
using System;
using System.Web.Mvc;
using Velvarel.Core.Rest;
using Velvarel.Node.Api;

namespace Velvarel.Node.Web.Controllers
{
    public class DiagnosticsController : VelvarelBaseController
    {
        public ActionResult Index()
        {
            // The quota and throttle constants are set before LoadFromNode because, when
            // contribution is enabled, the base LoadFromNode passes them into the constraint
            // analysis.
            DiagnosticsViewModel viewData = new DiagnosticsViewModel { DatasetSizeFreeQuota = DatasetSizeFreeQuota, ThrottleConstants = ThrottleConstants };
            viewData.LoadFromNode(Node, "diagnostics", CompletedStep, IsOobe());

            // A null result becomes an empty SyncServiceMetrics. Its FolderMetrics collection must
            // still be non-null for the Count read below.
            var syncMetrics = Node.SyncService.GetSyncMetrics() ?? new SyncServiceMetrics();
            viewData.NumberOfFoldersBeingSyncd = syncMetrics.FolderMetrics.Count;
            viewData.NumberOfFilesBeingSyncd = syncMetrics.TotalNumberOfSyncingFiles;
            viewData.TotalAmountOfSyncingData = syncMetrics.TotalSizeOfSyncingFiles;
            // With no heartbeat recorded, GetValueOrDefault gives DateTime.MinValue. The
            // difference from now is then very large and is shown as a large number of days.
            viewData.LastHeartBeat = FormatTimespan(DateTime.UtcNow - syncMetrics.LastHeartbeat.GetValueOrDefault());

            var contribMetrics = Node.ContributionService.GetContributionMetrics() ?? new ContributionServiceMetrics();
            viewData.AmountOfContributedStorageUsed = contribMetrics.AmountOfStorageCurrentlyContributed;

            ViewData.Model = viewData;

            return View();
        }

        /// <summary>
        /// Builds text from only the non-zero day, hour, minute and second parts. For example, 1
        /// day, 0 hours, 5 minutes and 0 seconds gives "1 days, 5 minutes, ", and the trailing ", "
        /// is then trimmed. Spans under one second, including negative ones, produce "Just Now".
        /// </summary>
        private static string FormatTimespan(TimeSpan span)
        {
            var time = string.Format("{0}{1}{2}{3}{4}", span.Days > 0 ? string.Format("{0:0} days, ", span.Days) : string.Empty,
                span.Hours > 0 ? string.Format("{0:0} hours, ", span.Hours) : string.Empty,
                span.Minutes > 0 ? string.Format("{0:0} minutes, ", span.Minutes) : string.Empty,
                span.Seconds > 0 ? string.Format("{0:0} seconds", span.Seconds) : string.Empty,
                span.TotalSeconds < 1 ? "Just Now" : string.Empty);

            return time.EndsWith(", ") ? time.Substring(0, time.Length - 2) : time;
        }

        [NoCache]
        public JsonResult GetMetrics()
        {
            var viewData = new DiagnosticsViewModel { DatasetSizeFreeQuota = DatasetSizeFreeQuota, ThrottleConstants = ThrottleConstants };
            // An empty page name is passed because the JSON result is not tied to any page.
            viewData.LoadFromNode(Node, string.Empty, CompletedStep, IsOobe());

            var syncMetrics = Node.SyncService.GetSyncMetrics() ?? new SyncServiceMetrics();
            viewData.NumberOfFoldersBeingSyncd = syncMetrics.FolderMetrics.Count;
            viewData.NumberOfFilesBeingSyncd = syncMetrics.TotalNumberOfSyncingFiles;
            viewData.TotalAmountOfSyncingData = syncMetrics.TotalSizeOfSyncingFiles;
            viewData.LastHeartBeat = FormatTimespan(DateTime.UtcNow - syncMetrics.LastHeartbeat.GetValueOrDefault());

            var contribMetrics = Node.ContributionService.GetContributionMetrics() ?? new ContributionServiceMetrics();
            viewData.AmountOfContributedStorageUsed = contribMetrics.AmountOfStorageCurrentlyContributed;

            // AllowGet is required so that GET requests can receive this JSON. MVC refuses JSON
            // responses to GET by default.
            return Json(viewData, JsonRequestBehavior.AllowGet);
        }

    }
}
