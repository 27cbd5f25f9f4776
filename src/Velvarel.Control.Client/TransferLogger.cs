/*
 * Turns the client's file and fragment start/stop events into log lines: a start line, periodic
 * progress, and a final report per file, plus cumulative upload and download totals on demand.
 * OnFileStarting adds a PendingFile keyed by the event key, and fragment events update its counts,
 * times and bytes. OnFileStopped removes the entry, logs the outcome and folds completed transfers
 * into that direction's Totals. All shared state is touched under one lock. Events for a key with
 * no pending entry are ignored.
 */
using System;
using System.Collections.Generic;
using log4net;
using Velvarel.Core;

namespace Velvarel.Control.Client
{
    /// <summary>
    /// Encapsulates logging for VelvarelClient.
    /// </summary>
    public class TransferLogger
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(TransferLogger));
        static readonly TimeSpan DefaultReportPeriod = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Each entry lives from OnFileStarting until OnFileStopped removes it.
        /// </summary>
        Dictionary<string, PendingFile> pendingFiles = new Dictionary<string, PendingFile>();
        readonly TimeSpan reportPeriod;
        /// <summary>
        /// StartTime stays DateTime.MinValue until the first fragment in that direction starts, and
        /// nothing in this class resets these totals.
        /// </summary>
        Totals uploadTotals = new Totals();
        Totals downloadTotals = new Totals();
        /// <summary>
        /// This one lock guards pendingFiles, both Totals and the PendingFile objects they hold.
        /// </summary>
        object guard = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="TransferLogger"/> class.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="reportPeriod">The report period.</param>
        public TransferLogger(VelvarelClient client, TimeSpan? reportPeriod = null)
        {
            this.reportPeriod = reportPeriod.HasValue ? reportPeriod.GetValueOrDefault() : DefaultReportPeriod;
            // This class never detaches these handlers, so the client keeps the logger reachable.
            client.FileStarting += OnFileStarting;
            client.FileStopped += OnFileStopped;
            client.FragmentStarting += OnFragmentStarting;
            client.FragmentStopped += OnFragmentStopped;
        }

        /// <summary>
        /// Issues a transfer report.
        /// </summary>
        public void IssueTransferReport()
        {
            // Elapsed time runs from the first fragment ever started in each direction to now, so
            // idle gaps are averaged in. A direction with no bytes yet is left out.
            DateTime now = DateTime.UtcNow;
            TimeSpan uploadElapsed, downloadElapsed;
            lock (guard)
            {
                if (uploadTotals.Bytes > 0)
                {
                    uploadElapsed = now - uploadTotals.StartTime;
                    Log.InfoFormat("Uploaded {0} files: {1}", uploadTotals.Files, GetTransferReport(uploadElapsed, uploadTotals.Fragments, uploadTotals.Bytes));
                }
                if (downloadTotals.Bytes > 0)
                {
                    downloadElapsed = now - downloadTotals.StartTime;
                    Log.InfoFormat("Downloaded {0} files: {1}", downloadTotals.Files, GetTransferReport(downloadElapsed, downloadTotals.Fragments, downloadTotals.Bytes));
                }
            }
        }

        /// <summary>
        /// The rate is bytes * 8 / seconds, in bits per second: 10,000,000 bytes over 20 s gives
        /// 4,000,000 before formatting. A zero elapsed time would divide by zero, so "MAX bps" is
        /// shown instead.
        /// </summary>
        static string GetTransferReport(TimeSpan elapsed, uint fragmentCount, ulong byteCount)
        {
            string rate = elapsed.TotalSeconds > 0 ? Util.GetThroughputString(byteCount * 8 / elapsed.TotalSeconds) : "MAX bps";
            string time = Log.IsDebugEnabled ? string.Format(" ({0})", elapsed) : string.Empty;

            return string.Format("transferred {0} via {1} fragments at {2}{3}", Util.GetSizeString(byteCount), fragmentCount, rate, time);
        }

        /// <summary>
        /// Gives two rates. The overall rate runs from the file's StartTime to now; the network
        /// rate covers only the fragment window. Example: file prepared at t, first fragment at
        /// t+10 s, report at t+30 s with 15,000,000 bytes gives 4,000,000 bits/s overall and
        /// 6,000,000 network. The window ends at transferStopTime when given, else at the stored
        /// TransferStopTime.
        /// </summary>
        static string GetTransferReport(PendingFile file, DateTime? transferStopTime = null)
        {
            var transferElapsed = (transferStopTime.GetValueOrDefault(file.TransferStopTime) - file.TransferStartTime);
            var networkRate = transferElapsed.TotalSeconds > 0 ? Util.GetThroughputString(file.BytesTransferred * 8 / transferElapsed.TotalSeconds) : "MAX bps";
            return string.Format("{0} ({1} network)", GetTransferReport(DateTime.UtcNow - file.StartTime, file.FragmentsStopped, file.BytesTransferred), networkRate);
        }

        void OnFileStarting(object sender, FileItemEventArgs args)
        {
            var now = DateTime.UtcNow;
            var pendingFile = new PendingFile
            {
                StartTime = now
            };

            lock (guard)
            {
                // Add throws if a file with the same key is already pending.
                pendingFiles.Add(args.Key, pendingFile);
            }

            Log.InfoFormat("Preparing file '{0}' for {1} ({2})", args.RelativePath, args.Uploading ? "upload" : "download", Util.GetSizeString(args.FileSize));
        }

        void OnFragmentStarting(object sender, FragmentItemEventArgs args)
        {
            PendingFile pendingFile = null;
            lock (guard)
            {
                if (pendingFiles.TryGetValue(args.Key, out pendingFile))
                {
                    ++pendingFile.FragmentsStarted;
                    // MinValue means not started. Only the first fragment sets the transfer start
                    // and schedules the first progress report one period later.
                    if (pendingFile.TransferStartTime == DateTime.MinValue)
                    {
                        var now = DateTime.UtcNow;
                        pendingFile.TransferStartTime = now;
                        pendingFile.NextReportTime = now + reportPeriod;
                        Log.InfoFormat("Started {0} file '{1}'", args.Uploading ? "uploading" : "downloading", args.RelativePath);
                    }
                    // Totals is a class, so this updates the shared object in place.
                    var totals = args.Uploading ? uploadTotals : downloadTotals;
                    if (totals.StartTime == DateTime.MinValue)
                    {
                        totals.StartTime = DateTime.UtcNow;
                    }
                }
            }
        }

        void OnFragmentStopped(object sender, FragmentItemEventArgs args)
        {
            var now = DateTime.UtcNow;
            PendingFile pendingFile = null;
            bool reportTransfer = false;
            lock (guard)
            {
                if (pendingFiles.TryGetValue(args.Key, out pendingFile))
                {
                    ++pendingFile.FragmentsStopped;
                    // Refreshed each time the started and stopped counts meet, so it ends at the
                    // last such moment. It stays MinValue if they never meet.
                    if (pendingFile.FragmentsStarted == pendingFile.FragmentsStopped)
                    {
                        pendingFile.TransferStopTime = now;
                    }
                    // Cancelled and skipped fragments still count as stopped, but they add no
                    // bytes and never trigger a progress report.
                    if (!args.Cancelled && !args.Skipped)
                    {
                        pendingFile.BytesTransferred += (ulong)args.FragmentSize;
                        if (now >= pendingFile.NextReportTime)
                        {
                            reportTransfer = true;
                            pendingFile.NextReportTime = now + reportPeriod;
                        }
                    }
                }
            }

            // The progress line is built and logged after the lock is released.
            if (reportTransfer && pendingFile != null)
            {
                Log.InfoFormat("{0} file '{1}' in progress: {2}", args.Uploading ? "Uploading" : "Downloading", args.RelativePath, GetTransferReport(pendingFile, now));
            }
        }

        void OnFileStopped(object sender, FileItemEventArgs args)
        {
            PendingFile pendingFile = null;
            lock (guard)
            {
                if (pendingFiles.TryGetValue(args.Key, out pendingFile))
                {
                    pendingFiles.Remove(args.Key);
                }
                else
                {
                    // A stop for an unknown key, or a second stop for the same key, logs nothing.
                    return;
                }
            }

            string report;
            if (args.Failure == null)
            {
                // A failure message takes precedence over everything else. Without one, a file
                // that moved no bytes, or one cancelled while a started fragment never stopped,
                // gets a short note. Only the remaining case adds to the totals.
                if (pendingFile.TransferStartTime == DateTime.MinValue || pendingFile.BytesTransferred == 0)
                {
                    report = "no fragments transferred";
                }
                else if (args.Cancelled && pendingFile.TransferStopTime == DateTime.MinValue)
                {
                    report = "transfer was cancelled";
                }
                else
                {
                    report = GetTransferReport(pendingFile);
                    var totals = args.Uploading ? uploadTotals : downloadTotals;
                    // The lock is taken again because it was released after the entry was removed.
                    lock (guard)
                    {
                        ++totals.Files;
                        totals.Fragments += pendingFile.FragmentsStopped;
                        totals.Bytes += pendingFile.BytesTransferred;
                    }
                }
            }
            else
            {
                report = args.Failure.Message;
            }

            Log.InfoFormat("Stopped {0} file '{1}': {2}", args.Uploading ? "uploading" : "downloading", args.RelativePath, report);
        }

        class Totals
        {
            public DateTime StartTime
            {
                get;
                set;
            }

            public uint Files
            {
                get;
                set;
            }

            public uint Fragments
            {
                get;
                set;
            }

            public ulong Bytes
            {
                get;
                set;
            }
        }

        /// <summary>
        /// TransferStartTime and TransferStopTime stay at the default DateTime.MinValue until set,
        /// which the handlers test as "not yet".
        /// </summary>
        class PendingFile
        {
            public DateTime StartTime
            {
                get;
                set;
            }

            public DateTime TransferStartTime
            {
                get;
                set;
            }

            public DateTime NextReportTime
            {
                get;
                set;
            }

            public DateTime TransferStopTime
            {
                get;
                set;
            }

            public uint FragmentsStarted
            {
                get;
                set;
            }

            public uint FragmentsStopped
            {
                get;
                set;
            }

            public ulong BytesTransferred
            {
                get;
                set;
            }
        }
    }
}
