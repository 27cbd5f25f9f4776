// Stand-in for Mono.Nat's Protocol (the Mono.Nat package is not served).
namespace Mono.Nat
{
    public enum Protocol
    {
        Tcp
    }
}
