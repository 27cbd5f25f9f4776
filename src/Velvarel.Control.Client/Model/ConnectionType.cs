namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents the type of internet connection of a node.
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// Default is 0 and Unknown is last (8), so the two are distinct values.
        /// </summary>
        Default = 0,
        DSL,
        T1,
        ResidentialCable,
        MultipleT1Lines,
        BusinessCable,
        BusinessEthernet,
        Fiber,
        Unknown
    }
}
