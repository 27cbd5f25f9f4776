/*
 * Event data for a session starting, which records the SyncDirection given to its constructor.
 */
using System;
 
namespace Velvarel.Core.Synchronization
{
    public class SessionStartingEventArgs : EventArgs
    {
        public SessionStartingEventArgs(SyncDirection direction)
        {
            Direction = direction;
        }

        public SyncDirection Direction { get; set; }
    }
}
