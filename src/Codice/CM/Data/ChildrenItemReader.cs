/*
 * Reads a directory revision's children from the current database row. ChildrenReader fills a
 * pooled buffer and reports the length and compression flag, then ChildrenBlobber decodes the
 * buffer into ChildItem objects tagged with dirRevId.
 */
using System.Collections;

using Codice.Client.Common;

using Codice.Utils.Buffers;
using Codice.CM.Data.TreeReader;

namespace Codice.CM.Data
{
    internal class ChildrenItemReader
    {
        internal ChildrenItemReader()
        {
            mReader = new ChildrenReader();
            mBlobber = new ChildrenBlobber();
        }

        internal IList ReadChildren(CmDataReader cmreader, long dirRevId)
        {
            byte[] buf = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                5242880);

            try
            {
                bool bIsCompressed;
                int len = mReader.ReadChildrenData(cmreader, dirRevId, buf, out bIsCompressed);

                return mBlobber.GetChildrenAsChildItemInfo(dirRevId, buf, len, bIsCompressed);
            }
            finally
            {
                // The buffer goes back to the pool only after decoding has finished reading it.
                FlexibleBufferPool.Shared.ReturnBuffer(buf);
            }
        }

        ChildrenReader mReader;
        ChildrenBlobber mBlobber;
    }
}
