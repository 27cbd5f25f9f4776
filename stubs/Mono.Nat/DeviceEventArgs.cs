// Stand-in for Mono.Nat's DeviceEventArgs (the Mono.Nat package is not served).
using System;

namespace Mono.Nat
{
    public class DeviceEventArgs : EventArgs
    {
        public DeviceEventArgs(INatDevice device)
        {
            Device = device;
        }

        public INatDevice Device { get; private set; }
    }
}
