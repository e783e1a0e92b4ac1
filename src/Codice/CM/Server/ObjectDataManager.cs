/*
 * Writes revision data chunks to the blob store and removes them from it. SetObjectsData pairs
 * revision ids, data infos and segment numbers by index and wraps each triple in a
 * RevisionDataInfo. Those wrappers are turned into Data.ObjectData records, each with a newly
 * allocated object data id. All records are saved in one blob-store call, and the work is timed.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    internal class ObjectDataManager
    {
        internal ObjectDataManager()
        {
        }

        /// <summary>
        /// An invalid repository id fails this assertion before the blob store is reached.
        /// </summary>
        public void RemoveFilesData(
            RepId repId,
            IList<long> objIds)
        {
            CmAssert.AssertFalse(repId.Equals(RepId.Invalid));

            DataStoreFactory.GetBlobStore().RemoveFilesData(
                repId, objIds);
        }

        /// <summary>
        /// datas and segments need at least as many entries as objIds, or the indexing below
        /// throws.
        /// </summary>
        internal void SetObjectsData(
            RepId repId, long[] objIds,
            BaseObjectDataInfo[] datas, ulong[] segments)
        {
            IList revList = FilterFileRevisions(
                objIds, datas, segments);

            SetFileRevisionsData(repId, revList);
        }

        /// <summary>
        /// Nothing is dropped here: every index becomes one RevisionDataInfo. An element of datas
        /// that is not an ObjectDataInfo becomes null through the as cast.
        /// </summary>
        IList FilterFileRevisions(IList revIds, IList datas,
            IList segments)
        {
            IList revDatas = new ArrayList();
            for (int i = 0; i < revIds.Count; i++)
            {
                revDatas.Add(new RevisionDataInfo(
                    (long)revIds[i], datas[i] as ObjectDataInfo,
                    (ulong)segments[i]));
            }
            return revDatas;
        }

        void SetFileRevisionsData(RepId repId,
            IList fileDatas)
        {
            IList fileRevisions = new ArrayList();

            for (int i = 0; i < fileDatas.Count; i++)
            {
                fileRevisions.Add(fileDatas[i]);
            }

            // Empty input returns here, so no ids are allocated and the blob store is not called.
            if (fileRevisions.Count == 0)
                return;

            // TickCount is in milliseconds. StartTick spans the whole save for the debug log.
            // EndTickPrepare is taken after the records are built and is passed to the write-time
            // counter.
            int StartTick = System.Environment.TickCount;

            IList<Data.ObjectData> objDataList = RevisionDataInfo.
                GetObjectDatas(repId, fileRevisions);

            int EndTickPrepare = System.Environment.TickCount;

            DataStoreFactory.GetBlobStore().SaveFilesData(
                repId, objDataList);

            Server.PerfCounters.BlobPerformance.Counter.LogWriteTime(
                EndTickPrepare);

            log.DebugFormat("Added {0} new ObjectData in {1}ms",
                fileRevisions.Count, System.Environment.TickCount - StartTick);
        }

        /// <summary>
        /// Each call draws the repository's next object data id and writes it back into data.Id, so
        /// the caller's info object keeps the id it was saved under.
        /// </summary>
        internal static Data.ObjectData BuildObjectDataFromInfo(
            RepId repId, long revId,
            BaseObjectDataInfo data, ulong segment)
        {
            Data.ObjectData objData =
                new Data.ObjectData();

            objData.Data = data.Data;
            objData.CompressionType = (short)data.CompressionType;
            objData.Segment = segment;
            objData.FIdObject = revId;
            objData.bLast = data.bLastSegment;
            objData.DataType = RevisionDataTypeConverter.
                GetDefaultRevisionDataType(data.DataType);
            objData.ObjId = DataQueryFactory.Get().GetNextRepositoryObjectDataId(
                repId);

            data.Id = objData.ObjId;

            // Only ObjectDataInfoWithSize carries a length; any other info leaves DataLen at its
            // default.
            if (data is ObjectDataInfoWithSize)
                objData.DataLen =
                    ((ObjectDataInfoWithSize)data).Length;

            return objData;
        }

        /// <summary>
        /// Holds one chunk to save: its data, the owning revision id and the segment number.
        /// </summary>
        internal class RevisionDataInfo
        {
            internal ObjectDataInfo ObjectData;
            internal long RevId;
            internal ulong Segment;

            internal RevisionDataInfo(
                long revId, ObjectDataInfo objData,
                ulong segment)
            {
                ObjectData = objData;
                RevId = revId;
                Segment = segment;
            }

            /// <summary>
            /// Records come out in the same order as revDatas. The foreach cast throws if an
            /// element is not a RevisionDataInfo.
            /// </summary>
            internal static IList<Data.ObjectData> GetObjectDatas(
                RepId repId, IList revDatas)
            {
                IList<Data.ObjectData> objDataList = new List<Data.ObjectData>();
                foreach (RevisionDataInfo revData in revDatas)
                {
                    Data.ObjectData objData = BuildObjectDataFromInfo(
                        repId,
                        revData.RevId, revData.ObjectData,
                        revData.Segment);

                    objDataList.Add(objData);
                }
                return objDataList;
            }
        }

        public static readonly ILog log = LogManager.GetLogger("ObjectDataManager");
    }
}
