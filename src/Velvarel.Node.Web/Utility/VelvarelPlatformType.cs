namespace Velvarel.Node.Web.Utility
{
    /// <summary>
    /// Platforms a node reports in <c>Node.VelvarelPlatform</c> that the pages treat apart.
    /// </summary>
    public enum VelvarelPlatformType
    {
        /// <summary>
        /// The name is kept lower-case so that ToString() gives "synology", the exact string
        /// compared in IsNasDevice.
        /// </summary>
        synology
    }
}
