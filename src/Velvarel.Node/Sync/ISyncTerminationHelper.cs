/*
 * Decides from a failed apply job whether sync should stop, updating a caller-held error count.
 */
using Velvarel.Core.Synchronization;
using log4net;

namespace Velvarel.Node.Sync
{
    public interface ISyncTerminationHelper
    {
        SyncTerminationReason ShouldTerminate(ItemApplyJob job, ILog log, ref int cloudControlErrorCount);
    }
}
