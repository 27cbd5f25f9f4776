using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using log4net;
using Mono.Nat;
using Velvarel.Core;
using Velvarel.Core.Networking;

namespace Velvarel.Storage.Node.Contribution
{
    /// <summary>
    /// Maps the contribution TCP port on every discovered NAT device. Status fields are guarded by
    /// statusLock, and devices found later get the current mapping through DeviceFoundHandler.
    /// </summary>
    internal sealed class PortMapper : MarshalByRefObject, IExtendedPortMapper
    {
        internal PortMapper(INatDeviceProvider deviceProvider, int enablePortMaxWaitTime = EnablePortMaxWaitTime)
        {
            this.enablePortMaxWaitTime = enablePortMaxWaitTime;
            this.deviceProvider = deviceProvider;
            // Subscribed for the object's lifetime. A device found at any time is mapped with
            // whatever port is current.
            this.deviceProvider.DeviceFound += DeviceFoundHandler;
            this.deviceProvider.DiscoveryCancelled += DiscoveryCancelledHandler;
        }

        /// <summary>
        /// Returns indicator if the device discovery is in progress.
        /// </summary>
        public bool DeviceDiscoveryInProgress
        {
            get { return deviceProvider.DeviceDiscoveryInProgress; }
        }

        /// <summary>
        /// Upnp device provider implementation.
        /// </summary>
        public INatDeviceProvider DeviceProvider
        {
            get { return deviceProvider; }
        }

        public static ushort GetRandomPort()
        {
            // Random.Next excludes its upper bound, so results range from 5000 to 65534.
            return (ushort)new Random().Next(MinPort, MaxPort);
        }

        public static bool IsValidPort(int port)
        {
            return port >= MinPort && port <= MaxPort;
        }

        /// <summary>
        /// static Objects hang around for the lifetime of the app-domain (until reboot). We don't want that
        /// since we recreate the object later
        /// </summary>
        /// <returns>static Null</returns>
        public override Object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Spawns a background thread to search for network devices supporting port mapping protocols (UPnP or NAT-PMP)
        /// </summary>
        /// <param name="timeout">Timeout in seconds</param>
        /// <returns>True if searching initiated. False if there is already a device discovery in progress</returns>
        public bool StartDeviceDiscovery(int timeout = 15)
        {
            return deviceProvider.StartDeviceDiscovery(timeout);
        }

        /// <summary>
        /// Stops the device discovery in progress
        /// </summary>
        public void CancelDeviceDiscovery()
        {
            deviceProvider.CancelDeviceDiscovery();
        }

        /// <summary>
        /// Returns the status of the last attempt to enable port mapping
        /// </summary>
        /// <returns></returns>
        public EnablePortResult GetEnablePortStatus()
        {
            // Called both from outside and while statusLock is already held. Monitor locks are
            // reentrant, so nesting is allowed.
            lock (statusLock)
            {
                return new EnablePortResult
                           {
                               Port = portToEnable,
                               Status = enablePortStatus,
                               DiscoveryInProgress = deviceProvider.DeviceDiscoveryInProgress,
                               DeviceCount = deviceProvider.Devices.Count,
                               ExternalDeviceFound =
                                   deviceProvider.DeviceAddresses.Any(address => NetworkUtil.IsPublicAddress(address))
                           };
            }
        }

        /// <summary>
        /// Clears the existing port mapping (if any) and attempts to create a port mapping on all devices.
        /// </summary>
        /// <param name="port">The port to enable</param>
        /// <param name="findNewPortOnConflict">
        /// Indicator true if a new random port should be used when an exsiting mapping is found. If false
        /// the last attempted port will be used.
        /// </param>
        /// <param name="startDiscovery">Indicator true to force a device discovery to occur if not already in progress</param>
        /// <returns>Status result describing the success (for all devices) and the port to use</returns>
        public EnablePortResult EnablePortMapping(ushort port, bool findNewPortOnConflict, bool startDiscovery)
        {
            // Port 0 means "no port" throughout this class, so it cannot be requested.
            if (port == 0)
            {
                throw new ArgumentException("Cannot configure port " + port);
            }

            lock (statusLock)
            {
                // Only one attempt runs at a time. A second caller gets the current status instead
                // of starting another.
                if (backgroundPortMappingInProgress || enablePortStatus == EnablePortStatus.InProgress)
                {
                    log.Info("Port mapping is already in progress");

                    return GetEnablePortStatus();
                }

                // Remembers the old port so its mapping is deleted before the new one is created.
                if (port != portToEnable)
                {
                    portToDisable = portToEnable;
                }

                portToEnable = port;
                enablePortStatus = EnablePortStatus.NotStarted;
                backgroundPortMappingInProgress = true;
            }

            var portMappingCompleteEvent = new ManualResetEvent(false);
            // Device calls can be slow, so they run on a pool thread. The finally block clears the
            // busy flag and signals the waiter even if the work throws.
            ThreadPool.QueueUserWorkItem(state =>
                                         {
                                             try
                                             {
                                                 EnablePortMappingBackground(port, findNewPortOnConflict, startDiscovery);
                                             }
                                             finally
                                             {
                                                 lock (statusLock)
                                                 {
                                                     backgroundPortMappingInProgress = false;
                                                 }

                                                 // Make sure we don't cause the node to hang if there is a problem completing
                                                 // the port mapping
                                                 portMappingCompleteEvent.Set();
                                             }
                                         });

            // Block until the port mapping is complete or we hit a timeout
            portMappingCompleteEvent.WaitOne(enablePortMaxWaitTime);

            return GetEnablePortStatus();
        }

        /// <summary>
        /// Deregisters the current instance with IPC.
        /// </summary>
        public void Dispose()
        {
            Velvarel.Node.IpcHelper.UnregisterObject(this);
        }

        /// <summary>
        /// Tries the requested port first. On a conflict with findNewPortOnConflict set, it tries
        /// random ports. With MaxPortConflictRetries = 3 there are at most three attempts: the
        /// original port and two random ones.
        /// </summary>
        private EnablePortResult EnablePortMappingBackground(ushort port, bool findNewPortOnConflict, bool startDiscovery)
        {
            if (startDiscovery && !DeviceDiscoveryInProgress)
            {
                StartDeviceDiscovery();
            }

            int retries = 0;
            ushort enablingPort;
            ushort disablingPort;
            EnablePortResult result;
            do
            {
                lock (statusLock)
                {
                    // Another pass is already mapping this exact port, so this one returns instead
                    // of repeating the work.
                    if (portToEnable == port && enablePortStatus == EnablePortStatus.InProgress)
                    {
                        log.DebugFormat("Enabling the port mapping for {0} is already in progress", port);
                        return GetEnablePortStatus();
                    }

                    // On a retry, the conflicting port was never mapped by this node, so there is
                    // nothing to delete.
                    if (retries > 0)
                    {
                        portToDisable = 0;
                    }
                    else if (portToEnable != port)
                    {
                        portToDisable = portToEnable;
                    }

                    portToEnable = port;
                    // Resetting to InProgress lets the first device result below overwrite it.
                    // With no devices it stays InProgress until a device is found or discovery is
                    // cancelled.
                    enablePortStatus = EnablePortStatus.InProgress;
                    enablingPort = portToEnable;
                    disablingPort = portToDisable;
                }

                result = EnablePortOnExistingDevices(enablingPort, disablingPort);

                if (!findNewPortOnConflict || result.Status != EnablePortStatus.Conflict)
                {
                    return result;
                }

                retries++;
                port = GetRandomPort();
                log.InfoFormat("Found a conflict with port {0}. Trying port {1}", enablingPort, port);
            }
            while (retries < MaxPortConflictRetries);

            return result;
        }

        /// <summary>
        /// Enables the port on all devices found so far
        /// </summary>
        /// <param name="portToEnable">The port to use for port mapping</param>
        /// <param name="portToDisable">The port originally enabled, 0 to disable none.</param>
        /// <returns>Indicator that the port was enabled on all devices</returns>
        private EnablePortResult EnablePortOnExistingDevices(ushort portToEnable, ushort portToDisable)
        {
            if (portToEnable == 0)
            {
                throw new InvalidOperationException("The port to enable has not been set");
            }

            // The old mapping is removed on each device before the new one is created.
            foreach (var device in deviceProvider.Devices)
            {
                DisablePortMapping(device, portToDisable);
                EnablePortMapping(device, portToEnable);
            }

            return GetEnablePortStatus();
        }

        private void EnablePortMapping(INatDevice device, ushort port)
        {
            EnablePortStatus status;

            try
            {
                log.InfoFormat("Creating contribution port mapping on {0}", port);

                var portMapping = new Mapping(Protocol.Tcp, port, port)
                                      {
                                          Description = PortMappingDescription
                                      };

                device.CreatePortMap(portMapping);

                log.Debug("Done creating contribution port mapping");
                status = EnablePortStatus.Success;
            }
            catch (Exception exception)
            {
                if (ExceptionUtil.IsFatal(exception))
                {
                    throw;
                }

                // Only a MappingException carrying ConflictErrorCode counts as a conflict, which
                // is the status that triggers a retry on another port. Every other error is a
                // plain failure.
                var upnpException = exception as MappingException;
                if (upnpException != null && upnpException.ErrorCode == ConflictErrorCode)
                {
                    log.WarnFormat("Conflict creating port mapping on {0}. {1}", port, exception.Message);
                    status = EnablePortStatus.Conflict;
                }
                else
                {
                    log.WarnFormat("Error creating port mapping on {0}. {1}", port, exception.Message);
                    status = EnablePortStatus.Failed;
                }
            }

            // Merges results across devices. The first device's result stands unless a later
            // device succeeds, and Success always replaces an earlier non-success.
            lock (statusLock)
            {
                if (enablePortStatus == EnablePortStatus.InProgress)
                {
                    // First time through
                    enablePortStatus = status;
                }
                else if (enablePortStatus != status)
                {
                    if (status == EnablePortStatus.Success)
                    {
                        log.WarnFormat("Two devices found different results for port {0}. First: {1}. Second: {2}. " +
                                       "Keeping the successful result", port, enablePortStatus, status);
                        enablePortStatus = status;
                    }
                    else
                    {
                        log.WarnFormat("Two devices found different results for port {0}. First: {1}. Second: {2}. " +
                                       "Keeping the first result", port, enablePortStatus, status);
                    }
                }
            }
        }

        private void DisablePortMapping(INatDevice device, ushort portToDisable)
        {
            // 0 means there is no earlier mapping to remove.
            if (portToDisable == 0)
            {
                return;
            }

            try
            {
                log.DebugFormat("Disabling port {0} on device {1}", portToDisable, device);

                var portMapping = new Mapping(Protocol.Tcp, portToDisable, portToDisable)
                                      {
                                          Description = PortMappingDescription
                                      };

                device.DeletePortMap(portMapping);
            }
            catch (Exception exception)
            {
                log.WarnFormat("Error disabling port {0} on device {1}. {2}", portToDisable, device, exception);
            }
        }

        private void DeviceFoundHandler(Object sender, DeviceEventArgs args)
        {
            ushort portToEnableLocal = 0;
            ushort portToDisableLocal = 0;
            // The ports are copied under the lock, and the slow device calls then run outside it,
            // so status queries are not blocked.
            lock (statusLock)
            {
                portToDisableLocal = portToDisable;
                portToEnableLocal = portToEnable;
            }

            // Nothing is mapped on a new device until a port has been requested.
            if (portToEnableLocal != 0)
            {
                DisablePortMapping(args.Device, portToDisableLocal);
                EnablePortMapping(args.Device, portToEnableLocal);
            }
        }

        private void DiscoveryCancelledHandler(object sender, EventArgs e)
        {
            lock (statusLock)
            {
                // Only an unfinished attempt is marked failed. Results already reached are kept.
                if (enablePortStatus == EnablePortStatus.InProgress)
                {
                    enablePortStatus = EnablePortStatus.Failed;
                }
            }
        }

        public const string PortMappingDescription = "Velvarel";
        /// <summary>
        /// Matches the "0 means none" rule used for portToEnable and portToDisable.
        /// </summary>
        public const int UnspecifiedPort = 0;
        public const int MinPort = 5000;    // Port range to use for random ports
        public const int MaxPort = 65535;
        public const int ConflictErrorCode = 718;
        /// <summary>
        /// Milliseconds. This is the default limit on how long EnablePortMapping blocks its caller.
        /// </summary>
        private const Int32 EnablePortMaxWaitTime = 30000;    // 30 seconds
        private const int MaxPortConflictRetries = 3;

        private static readonly ILog log = LogManager.GetLogger(typeof(Storage.Node.Contribution.PortMapper));

        private readonly INatDeviceProvider deviceProvider;
        private readonly Int32 enablePortMaxWaitTime;
        private readonly Object statusLock = new Object();
        private UInt16 portToEnable;
        private UInt16 portToDisable;
        private EnablePortStatus enablePortStatus;

        private bool backgroundPortMappingInProgress;
    }
}
