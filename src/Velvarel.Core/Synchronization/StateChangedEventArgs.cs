/*
 * Event data for a state change, where State is fixed once the constructor sets it.
 */
using System;
 
namespace Velvarel.Core.Synchronization
{
    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(SyncState newState)
        {
            State = newState;
        }

        public SyncState State { get; private set; }
    }
}
