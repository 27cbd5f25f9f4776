using System;

namespace Velvarel.Core
{
    /// <summary>
    /// Facts about the Windows system.
    /// </summary>
    public static class Win32Util
    {
        /// <summary>
        /// The machine's architecture; a 32-bit process on 64-bit Windows finds it in PROCESSOR_ARCHITEW6432.
        /// </summary>
        public static MachineType GetMachineType()
        {
            // PROCESSOR_ARCHITEW6432 takes precedence because it holds the machine's architecture
            // when set; with neither variable the result is Unknown.
            string architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ??
                Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? string.Empty;

            // Compared without regard to case.
            switch (architecture.ToUpperInvariant())
            {
                case "AMD64":
                    return MachineType.X64;
                case "X86":
                    return MachineType.X86;
                case "ARM64":
                    return MachineType.Arm64;
                case "ARM":
                    return MachineType.Arm;
                default:
                    return MachineType.Unknown;
            }
        }
    }
}
