using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using log4net;
using Mono.Nat;

namespace Velvarel.Storage.Node.Contribution
{
    /// <summary>
    /// Provides access to a mono.nat network device.  This class is a singleton that should be accessed through <see cref="Instance"/>.  Use
    /// <see cref="Devices"/> to enumerate the network devices that are returned from the discovery.  To start the discovery process call
    /// <see cref="StartDeviceDiscovery"/> and to cancel it, call <see cref="CancelDeviceDiscovery()"/>.
    /// </summary>
    public sealed class MonoNatDeviceProvider : INatDeviceProvider, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MonoNatDeviceProvider));

        private readonly Dictionary<INatDevice, IPAddress> natDevices = new Dictionary<INatDevice, IPAddress>();
        private readonly object deviceLock = new object();
        private Timer deviceDiscoveryTimer;

        static MonoNatDeviceProvider()
        {
            Instance = new MonoNatDeviceProvider();
        }

        private MonoNatDeviceProvider()
        {
            // Only the single Instance subscribes, so every process-wide NatUtility found and lost
            // event lands in this one dictionary.
            NatUtility.DeviceFound += DeviceFoundHandler;
            NatUtility.DeviceLost += DeviceLostHandler;
        }

        /// <summary>
        /// Occurs when a new network device is discovered.  Attach to this event if you want to perform an operation when
        /// a network device (e.g.router) is discovered.
        /// </summary>
        public event EventHandler<DeviceEventArgs> DeviceFound;

        /// <summary>
        /// Occurs when the discovery process is cancelled.
        /// </summary>
        public event EventHandler DiscoveryCancelled;

        public static MonoNatDeviceProvider Instance { get; private set; }

        /// <summary>Gets a list of the NAT devices that were found on the network.</summary>
        public IList<INatDevice> Devices
        {
            get
            {
                lock (deviceLock)
                {
                    // This returns a copy, so callers can enumerate it while devices are found or
                    // lost.
                    return new List<INatDevice>(natDevices.Keys);
                }
            }
        }

        /// <summary>Gets a list of the IP addresses for the NAT devices that were found on the network.</summary>
        /// <returns>The network addresses. This property never returns <b>null</b> (<b>Nothing</b> in Visual Basic).</returns>
        public IList<IPAddress> DeviceAddresses
        {
            get
            {
                lock (deviceLock)
                {
                    return new List<IPAddress>(natDevices.Values);
                }
            }
        }

        public bool DeviceDiscoveryInProgress
        {
            get
            {
                lock (deviceLock)
                {
                    return deviceDiscoveryTimer != null;
                }
            }
        }

        public void Dispose()
        {
            // Only the timer is stopped here. NatUtility discovery is left as is, and
            // DiscoveryCancelled is not raised.
            Timer timer = deviceDiscoveryTimer;
            if (timer != null)
            {
                deviceDiscoveryTimer = null;
                timer.Change(Timeout.Infinite, Timeout.Infinite);
                timer.Dispose();
            }
        }

        /// <summary>
        /// Starts the network discovery.
        /// </summary>
        /// <param name="timeout">The timeout to perform the discovery in seconds</param>
        /// <returns><b>true</b> if device discovery was started, otherwise <b>false</b> if there is one already in progress</returns>
        public bool StartDeviceDiscovery(int timeout)
        {
            lock (deviceLock)
            {
                // Monitor locks are re-entrant, so DeviceDiscoveryInProgress can take deviceLock
                // again while this method holds it.
                if (DeviceDiscoveryInProgress)
                {
                    Log.Debug("Device discovery is already in progress");
                    return false;
                }

                Log.DebugFormat("Starting network device discovery to run for {0} seconds", timeout);

                // The exception handler stays attached only while discovery runs.
                // CancelDeviceDiscovery removes it, so each start and cancel pair adds and removes
                // it exactly once.
                NatUtility.UnhandledException += NatUtilityExceptionHandler;
                NatUtility.StartDiscovery();
                // The timeout is in seconds and the timer fires once. For example, 10 gives a
                // 10000 ms due time, after which CancelDeviceDiscovery runs on a thread-pool
                // thread.
                deviceDiscoveryTimer = new Timer(CancelDeviceDiscovery, null, timeout * 1000, Timeout.Infinite);

                return true;
            }
        }

        /// <summary>
        /// Cancels the network device discovery that was started by a preceding call to <see cref="StartDeviceDiscovery"/>.
        /// </summary>
        public void CancelDeviceDiscovery()
        {
            bool discoveryCancelled = false;
            lock (deviceLock)
            {
                if (DeviceDiscoveryInProgress)
                {
                    Log.Debug("Cancelling the device discovery");
                    deviceDiscoveryTimer.Dispose();
                    deviceDiscoveryTimer = null;
                    NatUtility.UnhandledException -= NatUtilityExceptionHandler;
                    NatUtility.StopDiscovery();
                    discoveryCancelled = true;
                }
                else
                {
                    Log.Debug("No need to cancel device discovery");
                }
            }

            // DiscoveryCancelled is raised after deviceLock is released, so subscribers that read
            // Devices or DeviceAddresses from other threads are not blocked. It is raised only by
            // the call that actually stopped discovery, so the timer and an explicit cancel never
            // both raise it.
            if (discoveryCancelled)
            {
                OnDiscoveryCancelled();
            }
        }

        private void CancelDeviceDiscovery(object state)
        {
            CancelDeviceDiscovery();
        }

        private void DeviceFoundHandler(object sender, DeviceEventArgs args)
        {
            IPAddress externalIP = null;
            try
            {
                Log.InfoFormat("Found device: {0}", args.Device);
                externalIP = args.Device.GetExternalIP();
                Log.InfoFormat("External IP: {0}", externalIP);
                if (IPAddress.None == externalIP)
                {
                    Log.Warn("The external IP address is not set");
                }
            }
            catch (Exception exception)
            {
                Log.InfoFormat("Failed to get device information. {0}", exception.Message);
            }

            // A device whose external IP could not be read is not recorded, and DeviceFound is not
            // raised for it. A device reporting IPAddress.None is still recorded.
            if (externalIP == null)
            {
                return;
            }

            lock (deviceLock)
            {
                natDevices[args.Device] = externalIP;
            }

            // Raised outside the lock, and only after the device is in the dictionary.
            OnDeviceFound(args);
        }

        private void DeviceLostHandler(object sender, DeviceEventArgs args)
        {
            INatDevice lostDevice = args.Device;

            Log.InfoFormat("Lost connection to network device. {0}", lostDevice);

            lock (deviceLock)
            {
                natDevices.Remove(lostDevice);
            }
        }

        private void NatUtilityExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            Log.WarnFormat("Exception from the mono.nat device discovery. {0}", e.ExceptionObject);
        }

        private void OnDeviceFound(DeviceEventArgs eventArgs)
        {
            EventHandler<DeviceEventArgs> handler = DeviceFound;
            if (handler != null)
            {
                handler(this, eventArgs);
            }
        }

        private void OnDiscoveryCancelled()
        {
            EventHandler handler = DiscoveryCancelled;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
