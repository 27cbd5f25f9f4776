namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents if the node is decommissioned, who decommissioned this node
    /// </summary>
    public enum NodeDecommissionedBy : byte
    {
        /// <summary>
        /// Represents the admin decommissions this node
        /// </summary>
        Admin,
        /// <summary>
        /// Represents the Service Provider decommissions this node
        /// </summary>
        ServiceProvider,
        /// <summary>
        /// Represents the Customer/DC's trial is expired
        /// </summary>
        ExpiredFreeTrial,
        /// <summary>
        /// Represents InactiveNodeReaper automatically decommissions this node
        /// </summary>
        InactiveNodeReaper
    }
}
