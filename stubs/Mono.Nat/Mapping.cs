// Stand-in for Mono.Nat's Mapping (the Mono.Nat package is not served).
namespace Mono.Nat
{
    public class Mapping
    {
        public Mapping(Protocol protocol, int privatePort, int publicPort)
        {
            Protocol = protocol;
            PrivatePort = privatePort;
            PublicPort = publicPort;
        }

        public Protocol Protocol { get; private set; }

        public int PrivatePort { get; private set; }

        public int PublicPort { get; private set; }

        public string Description { get; set; }
    }
}
