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
        Backward
    }

    public delegate void StatusUpdate(string message);

    public enum ModelObjectAction
    {
        None,
        CreateNew,
        UseExisting,
        ForceSelect
    };

    public enum InstallType
    {
        Create,
        Restore,
        Reconfigure
    }

    [Flags]
    public enum NodeTypes
    {
        None = 0,
        Sync = 1,
        Storage = 2,
        All = Sync | Storage
    };
}
