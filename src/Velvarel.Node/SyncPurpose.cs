/*
 * Three sync purposes numbered from 1, plus aliases equal to them. default(SyncPurpose) is 0,
 * which matches no name.
 */
namespace Velvarel.Node
{
    public enum SyncPurpose
    {
        DisasterProtection = 1,
        InstantRestore,
        SharingAndCollaboration,

        // The names the configuration pages use.
        Disaster = DisasterProtection,
        Sync = DisasterProtection,
        Restore = InstantRestore,
        InstantAccessBackup = InstantRestore,
        Import = InstantRestore,
        Sharing = SharingAndCollaboration,
        SharingCollaboration = SharingAndCollaboration,
        Share = SharingAndCollaboration,
    }
}
