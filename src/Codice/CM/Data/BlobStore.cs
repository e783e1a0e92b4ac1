/*
 * Adapts the SQL blob helpers to the IBlobStore and ISaveDirectoryChildren interfaces. The
 * constructor keeps the data connection, store and query objects plus one BasicSqlBlobSave. Each
 * explicit interface method forwards these, with the caller's repository and arguments, to the
 * static BlobSave, BlobRemove or BlobArchive routines.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using static Codice.CM.Data.BlockStorer;

namespace Codice.CM.Data
{
    public sealed class BlobStore : IBlobStore, ISaveDirectoryChildren
    {
        internal BlobStore(
            DataConnection dataConn,
            SqlDataStore dataStore,
            SqlDataQuery dataQuery)
        {
            mDataConn = dataConn;
            mDataStore = dataStore;
            mDataQuery = dataQuery;

            mBasicBlobSave = new BasicSqlBlobSave();
        }

        void ISaveDirectoryChildren.SaveDirectoriesChildren(RepId repId, IList<ObjectData> dirDatas)
        {
            // A null or empty list returns before any database work.
            if (dirDatas == null || dirDatas.Count == 0)
                return;

            // Directory data goes straight through the basic saver with the database writer from
            // BlobStorageFactory, while file data is routed through BlobSave.
            mBasicBlobSave.SaveObjectDatas(
                mDataConn, mDataStore, repId, dirDatas, BlobStorageFactory.GetDBWriter());
        }

        void IBlobStore.RemoveFilesData(RepId repId, IList<long> revIds)
        {
            // Uses the overload without a connection, whereas BlobArchive passes in the connection
            // and command it already holds.
            BlobRemove.RemoveFilesData(mDataConn, repId, revIds);
        }

        void IBlobStore.SaveFilesData(RepId repId, IList<ObjectData> fileDatas)
        {
            BlobSave.SaveFilesData(
                mBasicBlobSave, mDataConn, mDataStore, repId, fileDatas);
        }

        void IBlobStore.InsertDataPacket(
            RepId repId, DataPacket packet, IObjectTranslator translator, bool bCheckDataExists)
        {
            BlobSave.InsertDataPacket(
                mBasicBlobSave, mDataConn, mDataStore,
                mDataQuery, repId, packet, translator, bCheckDataExists);
        }

        void IBlobStore.ArchiveData(
            RepId repId, ArchiveSegment[] segments,
            Guid volume, string comment, string baseFileName)
        {
            BlobArchive.ArchiveData(
                mDataConn, mDataStore, mDataQuery,
                repId, segments, volume, comment, baseFileName);
        }

        void IBlobStore.UnarchiveData(RepId repId, long[] revIds)
        {
            BlobArchive.UnarchiveData(mDataConn, repId, revIds);
        }

        DataConnection mDataConn;
        SqlDataQuery mDataQuery;
        SqlDataStore mDataStore;
        /// <summary>
        /// One saver per instance, handed to BlobSave for file data and called directly for
        /// directory data.
        /// </summary>
        BlobSave.ICustomizableBlobSave mBasicBlobSave;
    }
}
