/*
 * Maps a port on a NAT device. Discovery takes a timeout that defaults to 15, and enabling returns
 * a result whose status can be read again later.
 */
using System;
using Velvarel.Control.Client.Model;

namespace Velvarel.Storage.Node.Contribution
{
    public interface IPortMapper : IDisposable
    {
        bool StartDeviceDiscovery(int timeout = 15);
        void CancelDeviceDiscovery();

        EnablePortResult EnablePortMapping(ushort port, bool findNewPortOnConflict, bool startDiscovery);
        EnablePortResult GetEnablePortStatus();
    }
}
