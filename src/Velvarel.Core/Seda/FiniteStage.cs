namespace Velvarel.Core.Seda
{
    /// <summary>
    /// A stage whose queue admits at most a fixed number of events.
    /// </summary>
    /// <typeparam name="T">the type of event handled by this stage</typeparam>
    public class FiniteStage<T> : Stage<T>
        where T : Event
    {
        private readonly int maxQueueLength;

        public FiniteStage(StageEventHandler<T> handler, int maxQueueLength)
            : base(handler)
        {
            this.maxQueueLength = maxQueueLength;
        }

        protected override bool Admission(T eventToQueue)
        {
            // Counts events only, not bytes; a limit of 0 or less admits nothing.
            return Queued < maxQueueLength;
        }
    }
}
