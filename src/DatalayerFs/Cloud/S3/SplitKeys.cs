/*
 * Splits a sequence into consecutive chunks of at most 'of' items, so 5 items with of = 2 give
 * chunks of 2, 2 and 1; of must be positive, since with zero Take and Skip leave the sequence as
 * it is and the loop never ends.
 */
using System.Collections.Generic;
using System.Linq;

namespace DatalayerFs.Cloud.S3
{
    internal static class SplitKeys
    {
        internal static IEnumerable<IEnumerable<T>> InChunks<T>(
            this IEnumerable<T> originalCollection,
            int of)
        {
            while (originalCollection.Any())
            {
                yield return originalCollection.Take(of);
                originalCollection = originalCollection.Skip(of);
            }
        }
    }
}
