/*
 * Two modes, Encode and Decode, valued 1 and 2, so a zero value matches neither.
 */
namespace Velvarel.Control.Client.Encoder
{
    enum ReedSolomonStreamMode
    {
        Encode = 1,
        Decode = 2,
    }
}
