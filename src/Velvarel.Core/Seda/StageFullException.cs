using System;

namespace Velvarel.Core.Seda
{
    /// <summary>
    /// Thrown when an event is enqueued on a stage that admits no more events.
    /// </summary>
    public class StageFullException : Exception
    {
        /// <summary>
        /// Carries a fixed message with no inner exception and no detail about the event.
        /// </summary>
        public StageFullException()
            : base("The stage is full.")
        {
        }
    }
}
