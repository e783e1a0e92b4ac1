/*
 * Replaces the stored contents of file revisions with archive references, and drops those
 * references again on unarchive. ArchiveData first deletes the data rows of every revision named
 * by the segments. It then inserts one row per segment, whose payload is a serialized
 * ExternalDataInfo built from the volume, comment and base file name; UnarchiveData only performs
 * the deletion. Both borrow one repository connection and one command, hand them to BlobRemove,
 * and release them in finally blocks whether the work succeeds or throws.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;

namespace Codice.CM.Data
{
    internal static class BlobArchive
    {
        internal static void ArchiveData(
            DataConnection dataConn, SqlDataStore dataStore, SqlDataQuery dataQuery,
            RepId repId, ArchiveSegment[] segments, Guid volume, string comment, string baseFileName)
        {
            // The same connection and command serve the removal and every insert below, so they
            // are released together once at the end.
            CmConnection conn = dataConn.GetRepositoryConnection(repId);
            CmCommand cmd = dataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

            try
            {
                // Removal runs first, on the distinct revision ids, so a revision's previous data
                // rows are gone before its archive rows are added.
                BlobRemove.RemoveFilesData(dataConn, repId, GetRevisionIds(segments), conn, cmd);

                StoreDataParams storeDataParams = new StoreDataParams();
                // The command is configured once; each loop pass only overwrites the parameter
                // values and executes it again.
                StoreDataParams.ConfigureStoreDataCommand(
                    dataConn, dataStore, cmd, storeDataParams);

                foreach (ArchiveSegment segment in segments)
                {
                    // Each segment row takes its own new object data id from the repository.
                    storeDataParams.objIdParam.Value = dataQuery.GetNextRepositoryObjectDataId(repId);

                    ExternalDataInfo externalDataInfo = ExternalDataInfo.Create(
                        volume, comment, baseFileName, repId, segment.RevId);

                    // The row payload is the serialized archive reference rather than file
                    // content, and it is written with compression None.
                    DataParam.AssignBinaryParam(storeDataParams.dataParam, externalDataInfo.ToByteArray());
                    storeDataParams.compressionParam.Value = (short)EnumCompressionType.None;
                    storeDataParams.fidobjectParam.Value = segment.RevId;
                    storeDataParams.segmentParam.Value = (long)segment.Segment;
                    // The last-segment flag is stored as the single character T or F.
                    storeDataParams.lastParam.Value = segment.bLast ? "T" : "F";
                    storeDataParams.typeParam.Value = (short)RevisionDataType.ArchivedData;

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("An error occurred in ArchiveData {0}\n{1}", ex.Message, ex.StackTrace);
                // Rethrows the original exception after logging, so the caller still sees the
                // failure.
                throw;
            }
            finally
            {
                // Parameters are cleared before the command is released, so the released command
                // carries none from this call.
                cmd.Parameters.Clear();
                dataConn.ReleaseCommand(conn, cmd);
                dataConn.ReleaseConnection(conn);
            }
        }

        internal static void UnarchiveData(
            DataConnection dataConn, RepId repId, long[] revIds)
        {
            CmConnection conn = dataConn.GetRepositoryConnection(repId);
            CmCommand cmd = dataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

            try
            {
                BlobRemove.RemoveFilesData(dataConn, repId, revIds, conn, cmd);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("An error occurred in ArchiveData {0}\n{1}", ex.Message, ex.StackTrace);
                throw;
            }
            finally
            {
                cmd.Parameters.Clear();
                dataConn.ReleaseCommand(conn, cmd);
                dataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Returns distinct revision ids in first-seen order; for segments with RevId 7, 7, 9 the
        /// result is 7, 9.
        /// </summary>
        static IList<long> GetRevisionIds(ArchiveSegment[] segments)
        {
            List<long> revIds = new List<long>();
            foreach(ArchiveSegment segment in segments)
            {
                if (revIds.Contains(segment.RevId))
                    continue;

                revIds.Add(segment.RevId);
            }

            return revIds;
        }

        static readonly ILog mLog = LogManager.GetLogger("BlobArchive");
    }
}
