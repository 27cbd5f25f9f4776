/*
 * Byte-sized outcome of applying a sync folder item; Unknown is the zero default.
 */
namespace Velvarel.Node.Sync
{
    internal enum SyncFolderItemApplyStatus : byte
    {
        Unknown,
        Committed,
        Error,
        Conflict
    }
}
