namespace Velvarel.Storage.Node.Contribution
{
    public enum EnablePortStatus
    {
        NotStarted,
        Unknown,
        InProgress,
        Conflict,
        Failed,
        Success,
        ContributionServiceFailure,
        ExternalDeviceNotFound,
        InvalidPortNumber,

        // the names the web UI and the configuration wizard read the mapper's answers under
        Enabled = Success,
        PortForwardingDisabled = Success,
        FailedToEnable = Failed
    }
}
