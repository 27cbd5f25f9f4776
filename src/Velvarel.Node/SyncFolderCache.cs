/*
 * Two cache modes for a sync folder; Private is the zero default.
 */
namespace Velvarel.Node
{
    public enum SyncFolderCache
    {
        Private,
        Global
    }
}
