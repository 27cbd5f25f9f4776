/*
 * Runs one pass that uploads compressed logs from a directory and deletes each file once it is
 * sent. Run first archives setup.log into a .gz file, then lists the top-level .gz names and asks
 * the cloud control client which of them it wants. The reply maps file names to upload URLs.
 * Matching names go in order to the injected uploader client, and the pass stops early after
 * repeated failures. Failure paths log and return rather than throw, except for exceptions judged
 * fatal.
 */
namespace Velvarel.Node.LogUploader
{
    using System;
    using System.Linq;
    using Velvarel.Control.Client;
    using Velvarel.Control.Client.Model;
    using Velvarel.Core;
    using Velvarel.Core.FS;
    using Velvarel.Core.Rest;
    using log4net;
    using FS = Velvarel.Core.FS;
    using Path = Velvarel.Core.FS.Path;
    using SearchOption = System.IO.SearchOption;

    public class LogUploader
    {
        private ICloudControlClient cloudControlClient;
        private string logsDirectoryPath;
        private ILogUploaderClient logUploaderClient;

        /// <summary>
        /// Stores the dependencies as given with no null checks, so a null client only surfaces
        /// when Run first uses it.
        /// </summary>
        public LogUploader(ICloudControlClient cloudControlClient, ILogUploaderClient logUploaderClient, string logDirectoryPath)
        {
            this.cloudControlClient = cloudControlClient;
            this.logUploaderClient = logUploaderClient;
            this.logsDirectoryPath = logDirectoryPath;
        }

        public void Run()
        {
            try
            {
                // A missing directory is logged and ends the pass before the cloud control service
                // is contacted.
                if (!FS.Directory.Exists(this.logsDirectoryPath))
                {
                    log.ErrorFormat("Log directory not found at {0}", this.logsDirectoryPath);
                    return;
                }

                // Archiving must come before the listing below so that the new setup.log archive
                // is included in this same pass.
                this.TryCompressSetupLog();

                // Only bare file names are sent to the service, and the full path is rebuilt from
                // logsDirectoryPath when uploading. Subdirectories are not scanned.
                var logs = FS.Directory.GetFiles(this.logsDirectoryPath, "*.gz", SearchOption.TopDirectoryOnly)
                    .Select(r => new FileInfo(r).Name)
                    .ToArray();

                if (logs.Length == 0)
                {
                    log.InfoFormat("No compressed log files found in {0}. Exiting...", logsDirectoryPath);
                    return;
                }

                log.DebugFormat("{0} compressed files detected to upload", logs.Length);

                // The overlay id is derived from the cloud control client's user name.
                var overlayId = new OverlayId(this.cloudControlClient.UserName);
                CollectLogResponse response;
                try
                {
                    var collectLogRequest = new CollectLogRequest { Logs = logs };
                    // Begin and End are called back to back with no callback, so this blocks until
                    // the authorization reply arrives. Only RestfulException is handled here;
                    // other errors fall to the outer catch.
                    response = this.cloudControlClient.EndRetrieveAuthorizeLogs(
                        this.cloudControlClient.BeginRetrieveAuthorizeLogs(overlayId, collectLogRequest, null, null));
                }
                catch (RestfulException ex)
                {
                    log.ErrorFormat("Error calling AuthorizeLogs. Status: {0}, Message: {1}", ex.Status, ex.Message);
                    return;
                }

                // With nothing authorized, the files stay on disk for a later run.
                if (response.AuthorizedLogs.Count == 0)
                {
                    log.InfoFormat("Cloud control doesn't want any log files.");
                    return;
                }

                log.DebugFormat("{0} files were authorized by cloud control to upload", response.AuthorizedLogs.Count);

                // Counts failed uploads across the whole loop; successful uploads do not reset it.
                var failedUploads = 0;

                // Cross-joins authorized keys with local names, ignoring case, so keys with no
                // local file are dropped and each match yields the authorized entry, ordered by
                // the local name. For example, keys A.gz and c.gz against local files a.gz and
                // b.gz yield only the A.gz entry. The query is lazy and runs when the loop starts.
                var uploadedLogs = from authorizedLog in response.AuthorizedLogs
                                   from logItem in logs
                                   where string.Compare(authorizedLog.Key, logItem, StringComparison.OrdinalIgnoreCase) == 0
                                   orderby logItem
                                   select authorizedLog;

                foreach (var logToUpload in uploadedLogs)
                {
                    // Key is the file name and Value the upload URL supplied by the service.
                    var logToUploadPath = Path.Combine(this.logsDirectoryPath, logToUpload.Key);
                    log.DebugFormat("Attempting to upload file {0} to {1}.", logToUploadPath, logToUpload.Value);

                    if (this.logUploaderClient.Upload(logToUploadPath, logToUpload.Value))
                    {
                        log.InfoFormat("Log uploaded successfully. Log {0}", logToUpload.Key);
                        // The file is deleted only after a successful upload; a file whose upload
                        // failed stays for the next run.
                        FS.File.Delete(logToUploadPath);
                    }
                    else
                    {
                        failedUploads++;
                        log.ErrorFormat("Failed to upload log file. Log {0}", logToUpload.Key);

                        // Because the check is greater than 2, the loop stops on the third
                        // failure. For example, failures on files 1, 4 and 5 end the pass before
                        // file 6 is tried, and files not reached remain on disk.
                        if (failedUploads > 2)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Caught Exception during run: {0}", Environment.NewLine + ex);
                // Non-fatal exceptions are swallowed so the pass ends quietly; those IsFatal flags
                // are rethrown.
                if (ex.IsFatal())
                {
                    throw;
                }
            }
        }

        private void TryCompressSetupLog()
        {
            // setup.log is the only uncompressed file given this handling; other plain logs in the
            // folder are not uploaded.
            var setupLogFile = Path.Combine(this.logsDirectoryPath, "setup.log");
            if (File.Exists(setupLogFile))
            {
                var fileCreationTimeUtc = new FileInfo(setupLogFile).CreationTimeUtc;
                // The archive name carries the creation hour in UTC with the minutes fixed at 00.
                // A file created at 14:37 UTC gets a T1400Z suffix, so two setup.log files created
                // in the same hour map to the same archive name.
                var destFileName = Path.Combine(this.logsDirectoryPath, string.Format("setup.log.{0}.gz", fileCreationTimeUtc.ToString("yyyy-MM-ddTHH00Z")));
                FileSystemUtil.SafeCompressFile(setupLogFile, destFileName);
            }
        }

        private static ILog log = LogManager.GetLogger(typeof(LogUploader));
    }
}
