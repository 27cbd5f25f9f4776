/*
 * Holds one sync session's state for a single node and folder: status, termination reason,
 * per-direction item counts and throughput, files in progress and report times. Instances start
 * empty from the default constructor or as a copy of another snapshot. Every property is settable.
 * The copy gets its own files-in-progress collection but carries the same element objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velvarel.Core;
using Velvarel.Core.Synchronization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Deriving from MarshalByRefObject means callers in another application domain reach an
    /// instance through a proxy instead of receiving a serialized copy.
    /// </summary>
    public class SyncSessionMetrics : MarshalByRefObject
    {
        /// <summary>
        /// SyncStatus starts at None; every other property keeps its type default (zero, null, or
        /// DateTime.MinValue).
        /// </summary>
        public SyncSessionMetrics()
        {
            SyncStatus = SyncStatus.None;
        }

        /// <summary>
        /// Copies every property from other, which must not be null or the first read throws
        /// NullReferenceException.
        /// </summary>
        public SyncSessionMetrics(SyncSessionMetrics other)
        {
            this.NodeId = other.NodeId;
            this.FolderId = other.FolderId;
            this.FolderName = other.FolderName;

            this.SyncStatus = other.SyncStatus;

            this.UploadItemsDetected = other.UploadItemsDetected;
            this.UploadItemsApplying = other.UploadItemsApplying;
            this.UploadItemsApplied = other.UploadItemsApplied;
            this.UploadItemsSkipped = other.UploadItemsSkipped;
            this.UploadItemsConflicted = other.UploadItemsConflicted;

            this.UploadCurrentThroughput = other.UploadCurrentThroughput;

            this.DownloadCurrentThroughput = other.DownloadCurrentThroughput;

            this.DownloadItemsApplying = other.DownloadItemsApplying;
            this.DownloadItemsApplied = other.DownloadItemsApplied;
            this.DownloadItemsConflicted = other.DownloadItemsConflicted;
            this.DownloadItemsDetected = other.DownloadItemsDetected;
            this.DownloadItemsSkipped = other.DownloadItemsSkipped;

            // The count is copied on its own, not recomputed from FilesInProgress, so the two can
            // disagree if only one was set.
            this.FilesInProgressCount = other.FilesInProgressCount;
            // A new List keeps adds and removes on the copy away from the source's collection;
            // null stays null, and the elements are not cloned here.
            this.FilesInProgress = (other.FilesInProgress == null) ? null : new List<FileInProgress>(other.FilesInProgress);

            this.LastReportedTime = other.LastReportedTime;
            this.LastReportedCancellationTime = other.LastReportedCancellationTime;
            this.SyncTerminationReason = other.SyncTerminationReason;
        }

        public OverlayId NodeId { get; set; }
        public ulong FolderId { get; set; }
        public string FolderName { get; set; }

        public SyncStatus SyncStatus { get; set; }
        public SyncTerminationReason SyncTerminationReason { get; set; }
        
        public int UploadItemsDetected { get; set; }
        public int UploadItemsApplying { get; set; }
        public int UploadItemsSkipped { get; set; }
        public int UploadItemsConflicted { get; set; }
        public int UploadItemsApplied { get; set; }
        public double UploadCurrentThroughput { get; set; }

        public int DownloadItemsDetected { get; set; }
        public int DownloadItemsApplying { get; set; }
        public int DownloadItemsSkipped { get; set; }
        public int DownloadItemsConflicted { get; set; }
        public int DownloadItemsApplied { get; set; }
        public double DownloadCurrentThroughput { get; set; }

        public int FilesInProgressCount { get; set; } // this could be derived from FilesInProgress, but is kept as a separate property
        public ICollection<FileInProgress> FilesInProgress { get; set; }

        public DateTime LastReportedTime { get; set; }
        /// <summary>
        /// Nullable, so it stays null until a cancellation time is assigned.
        /// </summary>
        public DateTime? LastReportedCancellationTime { get; set; }
    }
}
