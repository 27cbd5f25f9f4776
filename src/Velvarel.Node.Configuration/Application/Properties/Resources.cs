namespace Velvarel.Node.Application.Properties
{
    /// <summary>
    /// The texts of the shared view model code.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The {n} slots must match the order of the values the callers format into them.
        /// </summary>
        internal static string BandwidthValueUnitsDisplay => "{0} {1}";
        internal static string BusyMessage => "Please wait...";
        internal static string TimeElapsedDisplay => "{0} hours, {1} minutes, {2} seconds";
        internal static string TimeElapsedDisplayWithDays => "{0} days, {1} hours, {2} minutes, {3} seconds";
    }
}
