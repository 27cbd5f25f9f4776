namespace Velvarel.Storage.Node.Contribution
{
    public enum EnablePortStatus
    {
        NotStarted,
        Unknown,
        InProgress,
        Conflict,
        Failed,
        Success
    }
}
