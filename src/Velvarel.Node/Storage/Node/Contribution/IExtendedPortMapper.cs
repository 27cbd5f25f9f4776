/*
 * Adds access to the NAT device provider behind a disposable port mapper.
 */
using System;

namespace Velvarel.Storage.Node.Contribution
{
    internal interface IExtendedPortMapper : IPortMapper, IDisposable
    {
        INatDeviceProvider DeviceProvider { get; }
    }
}
