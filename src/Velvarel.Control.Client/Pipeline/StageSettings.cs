namespace Velvarel.Control.Client.Pipeline
{
    /// <summary>
    /// Represents the user-injected configuration of a stage. Used by the <see cref="StageFactory" /> to generate a stage.
    /// </summary>
    public class StageSettings
    {
        /// <summary>
        /// Gets or sets the maximum length of the thread safe event queue.
        /// </summary>
        public int MaxQueueLength { get; set; }
        /// <summary>
        /// Gets or sets the maximum concurrency of the queue. This is the maximum number of events which will be handled concurrently.
        /// </summary>
        public int MaxConcurrency { get; set; }
        /// <summary>
        /// Gets or sets the maximum batch size of the queue. This is the maximum number of events which will be passed to each concurrent handler.
        /// </summary>
        public int MaxBatchSize { get; set; }
        /// <summary>
        /// Gets or sets the millisecond delay. This is the number of milliseconds the stage delays while creating a batch. A nonzero value here can help maximize the size of the batch.
        /// </summary>
        public int MillisecondDelay { get; set; }
    }
}
