/*
 * Defines one shared constant: the message text for insufficient quota.
 */
namespace Velvarel.Control.Client
{
    public static class ClientConstants
    {
        public const string InsufficientQuotaMessage = "Insufficient quota";
    }
}
