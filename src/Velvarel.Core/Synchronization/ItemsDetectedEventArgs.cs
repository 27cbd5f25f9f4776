/*
 * Event data passed to SyncEvents.OnItemsDetected with a count of detected items.
 */
using System;
 
namespace Velvarel.Core.Synchronization
{
    public class ItemsDetectedEventArgs : EventArgs
    {
        public int ItemsDetected { get; set; }
    }
}
