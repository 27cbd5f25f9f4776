using System;

namespace Velvarel.Storage.Node.Contribution
{
    /// <summary>
    /// Raised by the <see cref="Registrar"/> each time it sends the node's heartbeat.
    /// </summary>
    internal sealed class HeartbeatSentEventArgs : EventArgs
    {
    }
}
