/*
 * Event data for a completed sync, carrying an optional exception that stays null when none is
 * given.
 */
using System;

namespace Velvarel.Node
    {
    internal class SyncCompleteEventArgs : EventArgs
        {
        public SyncCompleteEventArgs(Exception exception = null)
            {
            Exception = exception;
            }

        public Exception Exception { get; private set; }
        }
    }
