namespace Velvarel.Core
{
    /// <summary>
    /// The processor architecture of the machine.
    /// </summary>
    public enum MachineType
    {
        /// <summary>
        /// Unknown is zero, so a default MachineType value reads as Unknown.
        /// </summary>
        Unknown,
        X86,
        X64,
        Arm,
        Arm64
    }
}
