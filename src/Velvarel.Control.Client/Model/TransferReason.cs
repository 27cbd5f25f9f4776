using System;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// These values are not bit flags. Sync (7) equals AvailabilityTest | PessimisticRecovery |
    /// OptimisticRecovery, so members must not be OR-ed together.
    /// </summary>
    [Serializable]
    public enum TransferReason : byte
    {
        /// <summary>
        /// None specified.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// For availability tests.
        /// </summary>
        AvailabilityTest = 1,
        PessimisticRecovery = 2,
        /// <summary>
        /// For optimistic recovery place holders.
        /// </summary>
        OptimisticRecovery = 4,
        Sync = 7,
        /// <summary>
        /// When used with a Client API, forces the Storage Node to decrement the Storage Available counter.
        /// </summary>
        SeedPlacement = 8,
        /// <summary>
        /// The names from here on are aliases of earlier members with identical values. They carry
        /// no separate meaning on the wire.
        /// </summary>
        Availability = AvailabilityTest,
        BlockRecovery = PessimisticRecovery,
        FileRecovery = OptimisticRecovery,
        VelvarelSharedDataSync = Sync,
        Disperse = SeedPlacement
    }
}
