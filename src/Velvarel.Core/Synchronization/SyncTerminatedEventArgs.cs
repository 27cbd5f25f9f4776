/*
 * Event data saying why a synchronization ended; the constructor sets the reason, and outside code
 * cannot change it.
 */
using System;

namespace Velvarel.Core.Synchronization
{
    public class SyncTerminatedEventArgs : EventArgs
    {
        public SyncTerminatedEventArgs(SyncTerminationReason reason)
        {
            Reason = reason;
        }

        public SyncTerminationReason Reason { get; private set; }
    }
}
