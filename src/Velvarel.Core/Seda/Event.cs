namespace Velvarel.Core.Seda
{
    /// <summary>
    /// An event passed through a <see cref="Stage{T}"/> to its event handler.
    /// </summary>
    public abstract class Event
    {
        protected Event()
        {
            // The event is its own cancel token by default, so Cancel(object) with this event
            // removes only this event unless a subclass shares the token.
            CancelToken = this;
        }

        /// <summary>
        /// The token by which <see cref="Stage{T}.Cancel(object)"/> removes this event from a stage's queue; the event itself
        /// unless set to a token shared by related events.
        /// </summary>
        public object CancelToken { get; protected set; }

        /// <summary>The bytes this event carries (a file's, block's or fragment's size).</summary>
        public long Size { get; protected set; }

        /// <summary>True while the event handler has the event.</summary>
        public bool IsHandling { get; private set; }

        /// <summary>True once the event handler has handled the event.</summary>
        public bool IsHandled { get; private set; }

        /// <summary>
        /// The stage sets this after OnEventHandling, once the event has left the queue for a
        /// batch; a cancelled event never reaches either state.
        /// </summary>
        internal void SetHandling()
        {
            IsHandling = true;
        }

        internal void SetHandled()
        {
            // Both flags are never true at once.
            IsHandling = false;
            IsHandled = true;
        }
    }
}
