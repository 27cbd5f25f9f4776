/*
 * Decides whether an address is public by excluding loopback and the well-known non-routable
 * ranges. IPv4-mapped IPv6 addresses are judged by their IPv4 form.
 */
using System.Net;
using System.Net.Sockets;

namespace Velvarel.Core.Networking
{
    public static class NetworkUtil
    {
        /// <summary>
        /// True for an address reachable from the internet: not private, loopback, link-local or shared (carrier NAT).
        /// </summary>
        public static bool IsPublicAddress(IPAddress address)
        {
            if (IPAddress.IsLoopback(address))
            {
                return false;
            }

            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (address.IsIPv4MappedToIPv6)
                {
                    return IsPublicAddress(address.MapToIPv4());
                }
                byte first = address.GetAddressBytes()[0];
                // (first & 0xFE) == 0xFC matches the unique-local fc00::/7 block; e.g. fd00::
                // gives 0xFD & 0xFE = 0xFC.
                return !address.IsIPv6LinkLocal && !address.IsIPv6SiteLocal && !address.IsIPv6Multicast && (first & 0xFE) != 0xFC;
            }

            byte[] b = address.GetAddressBytes();
            return !(b[0] == 0 || b[0] == 10 || b[0] >= 224
                || (b[0] == 172 && b[1] >= 16 && b[1] < 32)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254)
                || (b[0] == 100 && b[1] >= 64 && b[1] < 128));
        }
    }
}
