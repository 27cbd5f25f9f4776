/*
 * Builds the nine rate-limited stages of the upload and download pipelines, groups them under two
 * PipelineControllers and sizes them from client settings. The constructor creates the stages,
 * then the controllers, then applies the settings, because UpdateSettings sets MaxRate on the
 * controllers. Jobs registered by completion token can all be cancelled at once. TakeSnapshot
 * captures the stages' state for display and hang checks, and Dispose tears down the stages and
 * then the controllers' throttles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Velvarel.Control.Client.Pipeline.Download;
using Velvarel.Control.Client.Pipeline.Upload;
using Velvarel.Core.Seda;

namespace Velvarel.Control.Client.Pipeline
{
    /// <summary>
    /// The stages of the upload and download pipelines, their controllers and the jobs that can be cancelled.
    /// </summary>
    internal sealed class StageManager : IDisposable
    {
        /// <summary>
        /// Used when the settings give 0 or less; with it a stage of concurrency 32 queues up to
        /// 128 events.
        /// </summary>
        private const int DefaultBufferSizeMultiplier = 4;
        /// <summary>
        /// Concurrency of the two stages that move fragments over the network.
        /// </summary>
        private const int NetworkConcurrency = 32;
        /// <summary>
        /// Concurrency of BlockRecoveryInitStage and FileInitDownloadStage.
        /// </summary>
        private const int RequestConcurrency = 4;

        /// <summary>
        /// Keyed by completion token; registering the same token again replaces the earlier job.
        /// </summary>
        private readonly Dictionary<IAsyncResult, ICancelableJob> cancelableJobs = new Dictionary<IAsyncResult, ICancelableJob>();

        public StageManager(VelvarelClientSettings settings)
        {
            FragmentUploadGenerationStage = new RateLimitedStage<FileUploadJob>(new FragmentUploadGenerator());
            FragmentRecoveryGenerationStage = new RateLimitedStage<FileRecoveryJob>(new FragmentRecoveryGenerator());
            BlockRecoveryInitStage = new RateLimitedStage<BlockRecoveryJob>(new BlockRecoverer());
            FragmentGenerationEncryptedRecoveryStage = new RateLimitedStage<BlockRecoveryJob>(new FragmentGeneratorEncryptedRecovery());
            FragmentUploadStage = new RateLimitedStage<FragmentUploadJob>(new FragmentUploader());
            FileInitDownloadStage = new RateLimitedStage<FileFetchAndDownloadJob>(new FileDownloader());
            FragmentDownloadStage = new RateLimitedStage<FragmentDownloadJob>(new FragmentDownloader());
            BlockReassembleStage = new RateLimitedStage<BlockDownloadJob>(new BlockReassembler());
            FileReassembleStage = new RateLimitedStage<FileDownloadJob>(new FileReassembler());

            // FragmentUploadStage is passed first as the stage whose throttle the controller
            // manages, and again last in the list, so it also appears in the controller's Stages
            // and snapshots.
            UploadController = new PipelineController(FragmentUploadStage, FragmentUploadGenerationStage, FragmentRecoveryGenerationStage,
                BlockRecoveryInitStage, FragmentGenerationEncryptedRecoveryStage, FragmentUploadStage);
            // Likewise, FragmentDownloadStage is the throttled stage and also the second listed
            // download stage.
            DownloadController = new PipelineController(FragmentDownloadStage, FileInitDownloadStage, FragmentDownloadStage,
                BlockReassembleStage, FileReassembleStage);

            // A null settings object falls back to VelvarelClientSettings.Defaults.
            UpdateSettings(settings ?? VelvarelClientSettings.Defaults);
        }

        public RateLimitedStage<FileUploadJob> FragmentUploadGenerationStage { get; private set; }

        public RateLimitedStage<FileRecoveryJob> FragmentRecoveryGenerationStage { get; private set; }

        public RateLimitedStage<BlockRecoveryJob> BlockRecoveryInitStage { get; private set; }

        public RateLimitedStage<BlockRecoveryJob> FragmentGenerationEncryptedRecoveryStage { get; private set; }

        public RateLimitedStage<FragmentUploadJob> FragmentUploadStage { get; private set; }

        public RateLimitedStage<FileFetchAndDownloadJob> FileInitDownloadStage { get; private set; }

        public RateLimitedStage<FragmentDownloadJob> FragmentDownloadStage { get; private set; }

        public RateLimitedStage<BlockDownloadJob> BlockReassembleStage { get; private set; }

        public RateLimitedStage<FileDownloadJob> FileReassembleStage { get; private set; }

        public PipelineController UploadController { get; private set; }

        public PipelineController DownloadController { get; private set; }

        /// <summary>
        /// Sizes the stages and limits the rates as the settings say: the CPU-bound stages run as many events at once as
        /// the processor usage limit (or the processor count), and each stage queues its concurrency times the buffer
        /// size multiplier.
        /// </summary>
        public void UpdateSettings(VelvarelClientSettings settings)
        {
            // For example, with no processor limit on an 8-processor machine and the default
            // multiplier, each CPU-bound stage runs 8 events at once and queues 32.
            var processors = settings.ProcessorUsageLimit > 0 ? (int)settings.ProcessorUsageLimit : Environment.ProcessorCount;
            var buffers = settings.BufferSizeMultiplier > 0 ? (int)settings.BufferSizeMultiplier : DefaultBufferSizeMultiplier;

            Apply(FragmentUploadGenerationStage, GetStageSettings(processors, buffers));
            Apply(FragmentRecoveryGenerationStage, GetStageSettings(processors, buffers));
            // Request-bound stages always run 4 at once, queuing 16 with the default multiplier.
            Apply(BlockRecoveryInitStage, GetStageSettings(RequestConcurrency, buffers));
            Apply(FragmentGenerationEncryptedRecoveryStage, GetStageSettings(processors, buffers));
            // Network stages run 32 at once, queuing 128 with the default multiplier.
            Apply(FragmentUploadStage, GetStageSettings(NetworkConcurrency, buffers));
            Apply(FileInitDownloadStage, GetStageSettings(RequestConcurrency, buffers));
            Apply(FragmentDownloadStage, GetStageSettings(NetworkConcurrency, buffers));
            Apply(BlockReassembleStage, GetStageSettings(processors, buffers));
            Apply(FileReassembleStage, GetStageSettings(processors, buffers));

            // A rate of 0 or less lifts the limit: each controller removes the throttle it made
            // itself.
            UploadController.MaxRate = settings.MaxUploadRate;
            DownloadController.MaxRate = settings.MaxDownloadRate;
        }

        /// <summary>
        /// Registers a job for <see cref="CancelAll"/> until its completion token is deregistered.
        /// </summary>
        public void RegisterCancelableJob(IAsyncResult completionToken, ICancelableJob job)
        {
            // The dictionary is its own lock, shared by registering, deregistering and CancelAll.
            lock (cancelableJobs)
            {
                cancelableJobs[completionToken] = job;
            }
        }

        public void DeregisterCancelableJob(IAsyncResult completionToken)
        {
            lock (cancelableJobs)
            {
                cancelableJobs.Remove(completionToken);
            }
        }

        /// <summary>
        /// Cancels every registered job.
        /// </summary>
        public void CancelAll()
        {
            // The jobs are copied and cleared under the lock and cancelled outside it, so a Cancel
            // that calls back into Register or Deregister never changes the collection being
            // enumerated; jobs registered after the copy are not cancelled.
            List<ICancelableJob> jobs;
            lock (cancelableJobs)
            {
                jobs = cancelableJobs.Values.ToList();
                cancelableJobs.Clear();
            }

            foreach (var job in jobs)
            {
                job.Cancel();
            }
        }

        public Snapshot TakeSnapshot()
        {
            // Each controller's Stages returns a copy taken under its lock, so stages added or
            // removed meanwhile do not disturb the snapshot.
            return new Snapshot(
                UploadController.Stages.Select(StageSnapshot.Create).ToList(),
                DownloadController.Stages.Select(StageSnapshot.Create).ToList());
        }

        /// <summary>
        /// Disposes the stages, which cancels their handlers and wakes whoever waits to enqueue, and the controllers' throttles.
        /// </summary>
        public void Dispose()
        {
            // The stages are disposed first and the controllers' own throttles last.
            FragmentUploadGenerationStage.Dispose();
            FragmentRecoveryGenerationStage.Dispose();
            BlockRecoveryInitStage.Dispose();
            FragmentGenerationEncryptedRecoveryStage.Dispose();
            FragmentUploadStage.Dispose();
            FileInitDownloadStage.Dispose();
            FragmentDownloadStage.Dispose();
            BlockReassembleStage.Dispose();
            FileReassembleStage.Dispose();
            UploadController.Dispose();
            DownloadController.Dispose();
        }

        /// <summary>
        /// Every stage takes one event per batch with no delay, and its queue holds concurrency
        /// times the multiplier, for example 4 × 4 = 16.
        /// </summary>
        private static StageSettings GetStageSettings(int concurrency, int bufferSizeMultiplier)
        {
            return new StageSettings
            {
                MaxConcurrency = concurrency,
                MaxQueueLength = concurrency * bufferSizeMultiplier,
                MaxBatchSize = 1,
                MillisecondDelay = 0
            };
        }

        /// <summary>
        /// Copies the settings onto the stage's properties one by one.
        /// </summary>
        private static void Apply<T>(RateLimitedStage<T> stage, StageSettings settings) where T : Event
        {
            stage.MaxQueued = settings.MaxQueueLength;
            stage.MaxConcurrency = settings.MaxConcurrency;
            stage.MaxBatchSize = settings.MaxBatchSize;
            stage.MillisecondDelay = settings.MillisecondDelay;
        }

        /// <summary>
        /// The state of the stages of both directions at one time.
        /// </summary>
        internal sealed class Snapshot
        {
            /// <summary>
            /// Right-aligns the seven figures of a stage row in columns 8, 10, 10, 8, 8, 12 and 12
            /// wide.
            /// </summary>
            private const string ColumnFormat = "{0,8} {1,10} {2,10} {3,8} {4,8} {5,12} {6,12}";

            private readonly IList<StageSnapshot> uploadStages;
            private readonly IList<StageSnapshot> downloadStages;

            internal Snapshot(IList<StageSnapshot> uploadStages, IList<StageSnapshot> downloadStages)
            {
                this.uploadStages = uploadStages;
                this.downloadStages = downloadStages;
            }

            /// <summary>
            /// All is true on an empty list, so a snapshot with no upload stages counts as empty.
            /// </summary>
            public bool UploadStagesEmpty
            {
                get { return uploadStages.All(s => s.IsEmpty); }
            }

            public bool DownloadStagesEmpty
            {
                get { return downloadStages.All(s => s.IsEmpty); }
            }

            /// <summary>
            /// True when events wait or run but no stage has moved a byte since the previous snapshot.
            /// </summary>
            public bool IsHung
            {
                // For example, one queued upload event while every stage's PeakRate is 0 makes the
                // snapshot hung, and when both directions are empty it is never hung.
                get { return !(UploadStagesEmpty && DownloadStagesEmpty) && uploadStages.Concat(downloadStages).All(s => s.PeakRate == 0); }
            }

            public string GetUploadStageDisplay(bool includeEmptyStages)
            {
                return GetDisplay(uploadStages, includeEmptyStages);
            }

            public string GetDownloadStageDisplay(bool includeEmptyStages)
            {
                return GetDisplay(downloadStages, includeEmptyStages);
            }

            private static string GetDisplay(IEnumerable<StageSnapshot> stages, bool includeEmptyStages)
            {
                var display = new StringBuilder();
                // The header row puts "stage" in a left-aligned column 32 wide, followed by the
                // same seven columns as the stage rows.
                display.AppendFormat("{0,-32} ", "stage")
                    .AppendFormat(ColumnFormat, "queued", "size", "max", "running", "max", "rate", "max rate")
                    .AppendLine();
                // Empty stages are left out unless includeEmptyStages is set.
                foreach (var stage in stages.Where(s => includeEmptyStages || !s.IsEmpty))
                {
                    display.AppendFormat("{0,-32} ", stage.Name).AppendLine(stage.ToStringColumns(ColumnFormat));
                }

                return display.ToString();
            }
        }
    }
}
