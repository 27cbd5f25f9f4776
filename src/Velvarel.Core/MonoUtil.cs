/*
 * Reports, once per process, whether the Mono runtime is loaded and which operating system it runs
 * on, computed in static initializers. It also maps the machine name that uname prints to a
 * MachineType each time it is asked.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Velvarel.Core
{
    /// <summary>
    /// Facts about the Mono runtime and the Unix system beneath it.
    /// </summary>
    public static class MonoUtil
    {
        /// <summary>
        /// Type.GetType returns null when no such type is loaded, which is the case outside Mono.
        /// </summary>
        public static readonly bool IsRunningOnMono = Type.GetType("Mono.Runtime") != null;

        public static readonly OS OS = GetOS();

        /// <summary>
        /// The machine's architecture as <c>uname -m</c> reports it.
        /// </summary>
        public static MachineType GetMachineType()
        {
            string machine;
            try
            {
                var startInfo = new ProcessStartInfo("uname", "-m") { UseShellExecute = false, RedirectStandardOutput = true };
                using (Process process = Process.Start(startInfo))
                {
                    // Standard output is read to the end before WaitForExit, so a full pipe cannot
                    // block the child.
                    machine = process.StandardOutput.ReadToEnd().Trim();
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                // Non-fatal failures, such as uname not being startable, give Unknown; fatal ones
                // are rethrown.
                if (ExceptionUtil.IsFatal(ex))
                    throw;

                return MachineType.Unknown;
            }

            switch (machine)
            {
                case "x86_64":
                case "amd64":
                    return MachineType.X64;
                case "aarch64":
                case "arm64":
                    return MachineType.Arm64;
                case "i386":
                case "i486":
                case "i586":
                case "i686":
                    return MachineType.X86;
                default:
                    // Reached only after the exact names above, so for example "armv7l" gives Arm;
                    // anything else gives Unknown.
                    return machine.StartsWith("arm", StringComparison.Ordinal) ? MachineType.Arm : MachineType.Unknown;
            }
        }

        private static OS GetOS()
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Unix:
                    // Mono reports macOS as Unix too; only macOS has this folder.
                    return Directory.Exists("/System/Library/CoreServices") ? OS.Mac : OS.Linux;
                case PlatformID.MacOSX:
                    return OS.Mac;
                // Every platform value other than the two above, including Win32NT, counts as
                // Windows.
                default:
                    return OS.Windows;
            }
        }
    }
}
