using System;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// User roles. No 0 value to indicate that all roles must be specified at all times.
    /// </summary>
    [Flags]
    public enum Role
    {
        /// <summary>
        /// Velvarel administrator/internal employee role
        /// </summary>
        VelvarelAdmin = 0x0001,

        /// <summary>
        /// Organization administrator: this user can only see their org's nodes and their children orgs (when Service Provider)
        /// </summary>
        OrganizationAdmin = 0x0002,

        /// <summary>
        /// Node role -- this is the client api that will be associated with heartbeat
        /// </summary>
        Node = 0x0004
    }
}
