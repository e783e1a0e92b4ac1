/*
 * Loads the cloaking rules stored as a revision's data and returns them as a list of rule strings.
 * LoadRules picks the source: cloud blob storage when the server configuration reports IsCloud1,
 * the database otherwise. Both readers fetch segment 0 first. Data in a single segment is decoded
 * in memory, while data in several segments is appended one segment at a time into a MemoryStream.
 * Every path ends in LoadRulesFromStream, which trims each line, skips blank and '#' lines and
 * cleans the remaining rules.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils.Buffers;
using Codice.CM.Common.Blobs;
using Codice.Client.BaseCommands.Filters;

namespace Codice.CM.Server.Cloaked
{
    internal static class CloakedRulesLoader
    {
        /// <summary>
        /// Returns null, not an empty list, when the revision has no first segment;
        /// TreeCloaker.LoadWkRules treats that null as "no rules".
        /// </summary>
        internal static List<string> LoadRules(RepId repId, long revId)
        {
            if (ServerConf.Get().IsCloud1())
            {
                return LoadRulesFromBlob(repId, revId);
            }

            return LoadRulesFromDB(repId, revId);
        }

        static List<string> LoadRulesFromBlob(RepId repId, long revId)
        {
            // Read-mode SAS settings for this repository; when they report that encryption is
            // needed, the method throws before any blob is read.
            CloudStorageSasConfiguration readSasCfg =
                ServerConf.Get().GetCloudStorageSasConfiguration(repId, CloudStorageAccessModes.Read);

            if (readSasCfg.IsEncrytionNeeded)
                throw EncryptedData.BuildEncryptionNeededError();

            BlobHandler blobHandler = BlobHandler.Build(repId, readSasCfg);
            CloudTransferStats transferStats = new CloudTransferStats();

            // Segment index 0 is always read first, and a null result propagates to the caller as
            // null.
            BlobData dataFirstSegment = blobHandler.Read(revId, 0, transferStats);

            if (dataFirstSegment == null)
                return null;

            // Runs before the compression value is cast to EnumCompressionType and used to decode
            // data.
            EncryptedData.CheckEncrypted(dataFirstSegment.Compression);

            // Single-segment data skips the combined stream and is decoded straight from the
            // segment's byte array.
            if (dataFirstSegment.IsLast)
                return LoadCompressedRules(dataFirstSegment.Data, (EnumCompressionType)dataFirstSegment.Compression);

            using (MemoryStream ms = new MemoryStream())
            {
                // The first segment is written before the loop because the loop condition tests
                // the segment already in hand; each segment is written with its own compression
                // type.
                DataFromDB.WriteSegmentDataToStream(
                    dataFirstSegment.Data,
                    (EnumCompressionType)dataFirstSegment.Compression,
                    ms);

                // Pre-incremented in the loop, so the reads ask for index 1, then 2, and so on;
                // three segments are read as 0, 1 and 2, and the loop stops once index 2 reports
                // IsLast.
                ulong unSegCounter = 0;

                while (!dataFirstSegment.IsLast)
                {
                    dataFirstSegment = blobHandler.Read(revId, ++unSegCounter, transferStats);

                    DataFromDB.WriteSegmentDataToStream(
                        dataFirstSegment.Data,
                        (EnumCompressionType)dataFirstSegment.Compression,
                        ms);
                }

                ms.Flush();
                // Rewinds the stream to its start, because after the writes the position sits at
                // the end and the reader would see no lines.
                ms.Position = 0;
                return LoadRulesFromStream(ms);
            }
        }

        /// <summary>
        /// Follows the same segment walk as LoadRulesFromBlob, but reads rows through DataFromDB
        /// and stops on the bLastSegment flag.
        /// </summary>
        static List<string> LoadRulesFromDB(RepId repId, long revId)
        {
            ObjectDataInfo dataFirstSegment = DataFromDB.ReadDataFromDB(repId, revId, 0);

            if (dataFirstSegment == null)
                return null;

            EncryptedData.CheckEncrypted(dataFirstSegment.CompressionType);

            if (dataFirstSegment.bLastSegment)
                return LoadCompressedRules(dataFirstSegment.Data, dataFirstSegment.CompressionType);

            using (MemoryStream ms = new MemoryStream())
            {
                DataFromDB.WriteSegmentDataToStream(
                    dataFirstSegment.Data,
                    dataFirstSegment.CompressionType,
                    ms);

                ulong unSegCounter = 0;

                while (!dataFirstSegment.bLastSegment)
                {
                    dataFirstSegment = DataFromDB.ReadDataFromDB(repId, revId, ++unSegCounter);

                    DataFromDB.WriteSegmentDataToStream(
                        dataFirstSegment.Data,
                        dataFirstSegment.CompressionType,
                        ms);
                }

                ms.Flush();
                ms.Position = 0;
                return LoadRulesFromStream(ms);
            }
        }

        static List<string> LoadCompressedRules(
            byte[] data,
            EnumCompressionType compression)
        {
            // Uncompressed data is parsed in place over its whole length, with no pooled buffer.
            if (compression == EnumCompressionType.None)
                return LoadRulesFromData(data, data.Length);

            // Borrows a buffer from the shared pool for 5 * 1024 * 1024 = 5,242,880 bytes; only
            // the resultLength bytes written by Uncompress are parsed.
            byte[] buffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                5 * 1024 * 1024);

            try
            {
                int resultLength = Compression.Uncompress(compression, data, data.Length, buffer);

                return LoadRulesFromData(buffer, resultLength);
            }
            finally
            {
                // Sits in finally so the buffer returns to the pool even when decompression or
                // parsing throws; the rules are already copied into strings by then.
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }
        }

        static List<string> LoadRulesFromData(byte[] data, int dataLength)
        {
            // Bounds the stream to the first dataLength bytes, so any pool buffer bytes past the
            // decompressed output are never read as rules.
            using (MemoryStream ms = new MemoryStream(data, 0, dataLength))
            {
                return LoadRulesFromStream(ms);
            }
        }

        static List<string> LoadRulesFromStream(MemoryStream ms)
        {
            List<string> rules = new List<string>();

            // Disposing the reader also closes ms; the callers' own using blocks on the same
            // stream run only after parsing has finished.
            using (StreamReader reader = new StreamReader(ms))
            {
                string tmpCloakedRuleLine;
                while ((tmpCloakedRuleLine = reader.ReadLine()) != null)
                {
                    // Trimming comes before the checks, so a whitespace-only line counts as blank
                    // and an indented "  # note" line is skipped as a comment.
                    tmpCloakedRuleLine = tmpCloakedRuleLine.Trim();

                    if (tmpCloakedRuleLine == string.Empty)
                        continue;

                    if (tmpCloakedRuleLine[0] == '#')
                        continue;

                    // Each kept line goes through CloakedRuleCleaner before it is added, so the
                    // list holds cleaned rules in file order.
                    rules.Add(CloakedRuleCleaner.CleanCloakedRule(tmpCloakedRuleLine));
                }
            }

            return rules;
        }
    }
}
