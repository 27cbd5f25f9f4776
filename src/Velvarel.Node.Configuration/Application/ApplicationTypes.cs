/*
 * Shared enums and the status-message delegate for node configuration. Several enums add alias
 * members equal to existing values, so comparing against an alias matches the same member.
 */
using System;
using System.Linq.Expressions;

namespace Velvarel.Node.Application
{
    public enum BandwidthUnits
    {
        Mbps,
        Kbps
    }

    public enum NavigationDirection
    {
        None,
        Forward,
        Backward,
        Initializing = None,
        Next = Forward,
        Back = Backward
    }

    public delegate void StatusUpdate(string message);

    public enum ModelObjectAction
    {
        None,
        CreateNew,
        UseExisting,
        ForceSelect,
        Ignore = None,
        Keep = None,
        Create = CreateNew,
        Reuse = UseExisting
    };

    public enum InstallType
    {
        Create,
        Restore,
        Reconfigure,
        Clean = Create,
        Migrate = Reconfigure,
        SyncExisting = Reconfigure
    }

    /// <summary>
    /// Sync and Storage are separate bits, so All and its aliases equal 3 and one value can hold
    /// both roles, tested bit by bit.
    /// </summary>
    [Flags]
    public enum NodeTypes
    {
        None = 0,
        Sync = 1,
        Storage = 2,
        All = Sync | Storage,
        // CloudMigration is never set by this build
        CloudMigration = 4,
        SyncNode = Sync,
        Backup = Sync,
        BackupEnabled = Sync,
        Host = Sync,
        InvisiblePowerSeeder = Sync,
        StorageNode = Storage,
        Contribution = Storage,
        Contribute = Storage,
        Both = All,
        Symmetric = All
    };
}
