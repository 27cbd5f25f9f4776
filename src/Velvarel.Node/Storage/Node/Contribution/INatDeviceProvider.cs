/*
 * Discovers NAT devices using Mono.Nat types. It offers DeviceFound and DiscoveryCancelled events,
 * the found devices and their addresses, a discovery-in-progress flag, a timeout-bounded start and
 * a cancel.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Mono.Nat;

namespace Velvarel.Storage.Node.Contribution
{
    public interface INatDeviceProvider
    {
        event EventHandler<DeviceEventArgs> DeviceFound;
        event EventHandler DiscoveryCancelled;
        IList<INatDevice> Devices { get; }
        IList<IPAddress> DeviceAddresses { get; }
        bool DeviceDiscoveryInProgress { get; }
        bool StartDeviceDiscovery(int timeout);
        void CancelDeviceDiscovery();
    }
}
