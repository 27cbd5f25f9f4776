/*
 * Event data for a session ending; it carries no values.
 */
using System;
 
namespace Velvarel.Core.Synchronization
{
    public class SessionEndingEventArgs : EventArgs
    {
    }
}
