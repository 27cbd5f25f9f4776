using System;
using System.Collections.Generic;
using System.IO;
using Velvarel.Core.Asynchronous;

namespace Velvarel.Core.IO
{
    /// <summary>
    /// A way to copy one stream into another as an <see cref="Async{T}"/> iterator returning the bytes copied.
    /// </summary>
    public interface IAsyncCopyMethod
    {
        /// <summary>
        /// methodRunner drives the iterator: each pending async step is yielded, and the total byte
        /// count is set through it.
        /// </summary>
        IEnumerator<IAsyncResult> Run(Async<long> methodRunner, Stream source, Stream destination);
    }
}
