// Stand-in for Mono.Nat's INatDevice (the Mono.Nat package is not served).
using System.Net;

namespace Mono.Nat
{
    public interface INatDevice
    {
        void CreatePortMap(Mapping mapping);

        void DeletePortMap(Mapping mapping);

        IPAddress GetExternalIP();
    }
}
