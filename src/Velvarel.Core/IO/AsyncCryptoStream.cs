using System.IO;
using System.Security.Cryptography;

namespace Velvarel.Core.IO
{
    /// <summary>
    /// A <see cref="CryptoStream"/> used in Async pipelines: its BeginRead/BeginWrite run the transform off the caller's thread.
    /// </summary>
    public class AsyncCryptoStream : CryptoStream
    {
        /// <summary>
        /// Only passes its arguments to CryptoStream; all reading, writing and transforming is done
        /// by the base class.
        /// </summary>
        public AsyncCryptoStream(Stream stream, ICryptoTransform transform, CryptoStreamMode mode)
            : base(stream, transform, mode)
        {
        }
    }
}
