// Stand-in for Mono.Nat's NatUtility (the Mono.Nat package is not served): discovery finds one local stand-in router.
using System;
using System.Threading;
using Mono.Nat.Upnp;

namespace Mono.Nat
{
    /// <summary>
    /// Unlike Mono.Nat, which searches the network for routers, this stub reports one in-memory
    /// device once per process, even after discovery is stopped and started again, and never raises
    /// DeviceLost.
    /// </summary>
    public static class NatUtility
    {
        private static readonly object discoveryLock = new object();
        private static readonly INatDevice localDevice = new UpnpNatDevice();
        private static bool searching;
        private static bool localDeviceFound;

        public static event EventHandler<DeviceEventArgs> DeviceFound;

        public static event EventHandler<DeviceEventArgs> DeviceLost;

        public static event UnhandledExceptionEventHandler UnhandledException;

        public static void StartDiscovery()
        {
            lock (discoveryLock)
            {
                searching = true;
            }

            // A device answers the search later, on another thread
            ThreadPool.QueueUserWorkItem(state => Search());
        }

        public static void StopDiscovery()
        {
            lock (discoveryLock)
            {
                searching = false;
            }
        }

        private static void Search()
        {
            lock (discoveryLock)
            {
                // Each device is reported once
                if (!searching || localDeviceFound)
                {
                    return;
                }

                localDeviceFound = true;
            }

            try
            {
                var handler = DeviceFound;
                if (handler != null)
                {
                    handler(null, new DeviceEventArgs(localDevice));
                }
            }
            catch (Exception exception)
            {
                var handler = UnhandledException;
                if (handler != null)
                {
                    handler(null, new UnhandledExceptionEventArgs(exception, false));
                }
            }
        }
    }
}
