/*
 * Stores revision contents from temporary files in the blob store, splitting each file into
 * fragments and zlib-compressing each fragment when that succeeds. Upload reuses one ObjectData
 * and two pooled buffers across all fragments of all files. AdjustBuffer swaps a buffer only when
 * the pool's size for the next fragment differs. Each fragment gets its own object-data id, a
 * segment number and a last-fragment flag.
 */
using Codice.CM.Client.Differences.Merge;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.Utils.Buffers;
using System.Collections.Generic;
using System.IO;

namespace Codice.CM.Server.Merge
{
    internal static class MergeToResultFiles
    {
        /// <summary>
        /// 4194304 bytes is 4 × 1024 × 1024, the largest fragment stored per object-data row.
        /// </summary>
        private const int MAX_FRAGMET_SIZE = 4194304;

        internal static void Upload(
            RepositoryInfo repInfo,
            List<RevisionInfo> revInfoToUpload,
            List<string> filesToUpload,
            IItemHandler itemHandler)
        {
            // Expects filesToUpload[i] to hold the content of revInfoToUpload[i].
            if (revInfoToUpload.Count == 0)
                return;

            FlexibleBufferPool pool = FlexibleBufferPool.Shared;
            byte[] bytesFromFile = null;

            try
            {
                byte[] compressedBytes = null;
                try
                {
                    // A one-element list whose single ObjectData is rewritten and saved once per
                    // fragment.
                    IList<ObjectData> objects = new List<ObjectData>(1);
                    ObjectData objData = new ObjectData();
                    objects.Add(objData);

                    for (int i = 0; i < revInfoToUpload.Count; ++i)
                    {
                        RevisionInfo revInfo = revInfoToUpload[i];
                        string filePath = filesToUpload[i];

                        using (FileStream fileStream = new FileStream(
                            filePath, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite))
                        {
                            // Segment numbers restart at 0 for each file.
                            ulong segment = 0;

                            // Because this is a do-while, an empty file still saves one zero-byte
                            // fragment, with segment 0 and bLast true, since Position 0 >= Length
                            // 0.
                            do
                            {
                                objData.FIdObject = revInfo.Id;
                                objData.DataType =
                                    RevisionDataTypeConverter.GetDefaultRevisionDataType(
                                        EnumDataType.enData);

                                objData.ObjId = DataQueryFactory.Get()
                                    .GetNextRepositoryObjectDataId(repInfo.Id);

                                long remainedBytes =
                                    fileStream.Length - fileStream.Position;

                                // Example: a 10,000,000-byte file gives fragments of 4194304,
                                // 4194304 and 1611392 bytes as segments 0, 1 and 2, and only the
                                // last has bLast set.
                                int neededSize = remainedBytes < MAX_FRAGMET_SIZE ?
                                    (int)remainedBytes : MAX_FRAGMET_SIZE;

                                bytesFromFile = AdjustBuffer(
                                    neededSize, bytesFromFile, pool);

                                int bytesRead = fileStream.Read(
                                    bytesFromFile, 0, neededSize);

                                objData.Segment = segment++;
                                // Evaluated after the read, so it is true for the fragment that
                                // reaches the end of the file.
                                objData.bLast = fileStream.Position >= fileStream.Length;

                                int outputLen = Compression.GetInitialCompressedLength(bytesRead);

                                // The output buffer is sized for the uncompressed fragment, and
                                // outputLen is capped to it. When zlib cannot fit the result, the
                                // raw bytes are stored with CompressionType 0 instead of 2.
                                compressedBytes = AdjustBuffer(
                                    neededSize, compressedBytes, pool);

                                if (outputLen > compressedBytes.Length)
                                    outputLen = compressedBytes.Length;

                                if (Compression.TryCompressWithZlib(
                                    bytesFromFile, bytesRead, compressedBytes, ref outputLen))
                                {
                                    objData.Data = compressedBytes;
                                    objData.DataLen = outputLen;
                                    objData.CompressionType = 2;

                                    DataStoreFactory.GetBlobStore().SaveFilesData(
                                        repInfo.Id, objects);
                                }
                                else
                                {
                                    objData.Data = bytesFromFile;
                                    objData.DataLen = bytesRead;
                                    objData.CompressionType = 0;

                                    DataStoreFactory.GetBlobStore().SaveFilesData(
                                        repInfo.Id, objects);
                                }
                            } while (fileStream.Position < fileStream.Length);
                        }
                    }
                }
                finally
                {
                    // Returns only the current buffer; any earlier ones were already returned by
                    // AdjustBuffer.
                    pool.ReturnBuffer(compressedBytes);
                }
            }
            finally
            {
                pool.ReturnBuffer(bytesFromFile);
            }
        }

        /// <summary>
        /// This function returns a buffer of the required size. If the provided
        /// currentBuffer meets the requirement, it is returned. Otherwise, the
        /// currentBuffer is returned to the pool and the pool is asked for a new one.
        /// The caller should never try to return the provided currentBuffer.
        /// </summary>
        private static byte[] AdjustBuffer(int neededSize, byte[] currentBuffer, FlexibleBufferPool pool)
        {
            // The first fragment has no buffer yet, so one is taken straight from the pool.
            if (currentBuffer == null)
                return pool.TakeBufferUsingConfiguredWaitTime(neededSize);

            // The pool rounds requests up to its own buffer sizes. A full 4194304-byte fragment
            // after another reuses the same buffer, while a smaller final fragment may map to a
            // different size and trigger a swap.
            int searchedSize = pool.CalculateBufferSizeForSize(neededSize);

            if (currentBuffer.Length == searchedSize)
                return currentBuffer;

            pool.ReturnBuffer(currentBuffer);
            return pool.TakeBufferUsingConfiguredWaitTime(neededSize);
        }
    }
}
