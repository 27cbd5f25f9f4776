/*
 * Builds an operating-system description once and keeps it in a static field for later reads. A
 * non-empty environment variable overrides it; otherwise the runtime's OS version string is used,
 * with the machine type appended when it is known.
 */
using System;

namespace Velvarel.Core
{
    public static class EnvironmentUtil
    {
        private static string versionString = null;

        public static string OSVersionString
        {
            get
            {
                if (versionString != null)
                {
                    return versionString;
                }
                var os = Environment.GetEnvironmentVariable("VELVAREL_OS_VERSION_STRING");
                // An empty variable counts as unset, so the built string is used instead.
                if (string.IsNullOrEmpty(os))
                {
                    os = Environment.OSVersion.VersionString;
                    var type = EnvironmentUtil.GetMachineType();
                    if (type != MachineType.Unknown)
                    {
                        os += " " + type.ToString();
                    }
                }

                versionString = os;
                return versionString;
            }
        }

        public static MachineType GetMachineType()
        {
            // Mono is checked first; otherwise the Win32 lookup is used.
            if (MonoUtil.IsRunningOnMono)
            {
                return MonoUtil.GetMachineType();
            }

            return Win32Util.GetMachineType();
        }
    }
}
