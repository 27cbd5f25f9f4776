/*
 * Holds an organization's storage figures: an optional allocated quota, used space and redundant
 * used space.
 */
using Newtonsoft.Json;

namespace Velvarel.Control.Client.Model
{
    public class OrganizationSpaceUsed
    {
        public long? Quota { get; set; }//allocated quota

        public long UsedSpace { get; set; }

        public long RedundantUsedSpace { get; set; }

    }
}
