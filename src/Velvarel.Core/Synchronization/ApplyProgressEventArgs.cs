/*
 * Event data that carries a count of items applied.
 */
using System;
 
namespace Velvarel.Core.Synchronization
{
    public class ApplyProgressEventArgs : EventArgs
    {
        public int ItemsApplied { get; set; }
    }
}
