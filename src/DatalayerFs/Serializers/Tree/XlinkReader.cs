/*
 * Deserializes xlinks stored at given positions of the xlinks file and returns them in the same
 * order as the offsets, so callers can pair each result with its request by index. The reader is
 * released in a finally block even if deserialization throws.
 */
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers.Tree
{
    internal static class XlinkReader
    {
        /// <summary>
        /// Each offset is reached by seeking from the beginning, so the offsets may come in any
        /// order. An empty list still acquires and releases the reader and returns an empty list.
        /// </summary>
        internal static List<Xlink> ReadXlinks(
            RepId repId,
            List<int> xlinkOffsets,
            LockedStorageFile xlinksFile)
        {
            long mappedSize;
            PlasticBinaryReader reader = xlinksFile.AcquireBinaryReader(out mappedSize);

            try
            {
                List<Xlink> xlinks = new List<Xlink>();

                for (int i = 0; i < xlinkOffsets.Count; i++)
                {
                    reader.Seek(xlinkOffsets[i], SeekOrigin.Begin);

                    xlinks.Add(SerializedObjectManager.DeserializeXlink(reader));
                }
                return xlinks;
            }
            finally
            {
                xlinksFile.ReleaseReader(reader);
            }
        }
    }
}
