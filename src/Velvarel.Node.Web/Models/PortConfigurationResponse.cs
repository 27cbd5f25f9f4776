/*
 * Four named outcomes that a port configuration result can take.
 */
namespace Velvarel.Node.Web.Models
{
    public enum PortConfigurationResponse
    {
        ContributionNotEnabled,
        Success,
        Internal,
        Error
    }
}
