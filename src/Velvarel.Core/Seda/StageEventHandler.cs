using System.Collections.Generic;

namespace Velvarel.Core.Seda
{
    /// <summary>
    /// Handles the events of a <see cref="Stage{T}"/>, a batch at a time.
    /// </summary>
    /// <typeparam name="T">the type of event handled</typeparam>
    public abstract class StageEventHandler<T>
        where T : Event
    {
        /// <summary>The stage this handler handles events for.</summary>
        protected internal Stage<T> Stage { get; internal set; }

        /// <summary>
        /// Called when the stage is disposed: events still running should stop.
        /// </summary>
        public virtual void Cancel()
        {
        }

        /// <summary>
        /// Handles one batch of the stage's events. Stage has an internal setter, so only this
        /// assembly can attach a handler to a stage.
        /// </summary>
        protected internal abstract void HandleEvents(IEnumerable<T> events);
    }
}
