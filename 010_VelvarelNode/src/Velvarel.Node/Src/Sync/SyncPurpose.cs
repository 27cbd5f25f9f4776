namespace Velvarel.Node
{
    public enum SyncPurpose
    {
        DisasterProtection = 1,
        InstantRestore,
        SharingAndCollaboration,
    }
}
