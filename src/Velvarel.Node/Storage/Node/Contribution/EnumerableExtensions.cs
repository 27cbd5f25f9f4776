/*
 * The extension that cuts fragment lists into batches the confirmer accepts.
 */
using System.Collections.Generic;

namespace Velvarel.Storage.Node.Contribution
{
    internal static class EnumerableExtensions
    {
        /// <summary>
        /// Splits a sequence into consecutive chunks of at most <paramref name="chunkSize"/> items.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Split<T>(this IEnumerable<T> source, int chunkSize)
        {
            var chunk = new List<T>(chunkSize);
            foreach (var item in source)
            {
                chunk.Add(item);
                if (chunk.Count == chunkSize)
                {
                    yield return chunk;
                    // Each chunk gets a fresh list because the yielded one belongs to the caller;
                    // for example, 5 items in chunks of 2 yield [a,b], [c,d], [e].
                    chunk = new List<T>(chunkSize);
                }
            }

            // An empty source yields no chunk at all.
            if (chunk.Count > 0)
            {
                yield return chunk;
            }
        }
    }
}
