/*
 * Gives read-only access to a sync client's service metrics.
 */
using Velvarel.Node.Api;

namespace Velvarel.Node.Sync
{
    public interface ISyncClientMetrics
    {
        SyncServiceMetrics SyncMetrics { get; }
    }
}
