/*
 * Serializable record of one port-enabling attempt: the port, its status, discovery state and
 * device counts.
 */
using System;

namespace Velvarel.Storage.Node.Contribution
{
    [Serializable]
    public class EnablePortResult
    {
        public ushort Port { get; set; }

        public EnablePortStatus Status { get; set; }

        public bool DiscoveryInProgress { get; set; }

        public int DeviceCount { get; set; }

        public bool ExternalDeviceFound { get; set; }

        /// <summary>
        /// DiscoveryInProgress is left out of the text.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Port={0}, Status={1}, Devices={2}, External={3}", Port, Status, DeviceCount, ExternalDeviceFound);
        }
    }
}
