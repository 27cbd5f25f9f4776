namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Determines the type of organization being managed in the Velvarel network.
    /// </summary>
    public enum OrganizationType
    {
        /// <summary>
        /// Un-used. All organizations must have a type.
        /// </summary>
        Invalid = 0,
        /// <summary>
        /// The organization is a service provider; the root node in the tree.
        /// </summary>
        ServiceProvider = 1,
        /// <summary>
        /// The organization is a direct customer of the service provider
        /// </summary>
        Customer = 2,
        /// <summary>
        /// (Deprecated) The organization is a direct customer of the service provider
        /// </summary>
        DirectCustomer = 3,
        /// <summary>
        /// The organization is a reseller
        /// </summary>
        Distributor = 4,
        /// <summary>
        /// The organization of a user who signed up from a node
        /// </summary>
        Consumer = 5,
        /// <summary>
        /// ResidentialRetail and manager equal Consumer (5), Partner equals Distributor (4).
        /// DirectCustomer (3) has no alias and stays distinct from Customer (2).
        /// </summary>
        ResidentialRetail = Consumer,
        manager = Consumer,
        Partner = Distributor
    }
}
