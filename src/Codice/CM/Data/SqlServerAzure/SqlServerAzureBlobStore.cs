/*
 * Serves as the blob store for the Azure SQL backend by refusing every operation. Each IBlobStore
 * member throws NotSupportedException, so a caller that reaches any of them gets that exception
 * and no data is archived, inserted, saved, unarchived or removed.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.Utils;

namespace Codice.CM.Data.SqlServerAzure
{
    internal class SqlServerAzureBlobStore : IBlobStore
    {
        /// <summary>
        /// The constructor needs no state, since no member does any work.
        /// </summary>
        public SqlServerAzureBlobStore()
        {
        }

        void IBlobStore.ArchiveData(
            RepId repId,
            ArchiveSegment[] segments,
            System.Guid volume,
            string comment,
            string baseFileName)
        {
            throw new NotSupportedException("ArchiveData is not available on the azure server");
        }

        void IBlobStore.InsertDataPacket(
            RepId repId,
            DataPacket packet,
            IObjectTranslator translator,
            bool bCheckDataExists)
        {
            throw new NotSupportedException("InsertDataPacket is not available on the azure server");
        }

        void IBlobStore.SaveFilesData(RepId repId, System.Collections.Generic.IList<ObjectData> fileDatas)
        {
            throw new NotSupportedException("SaveFilesData is not available on the azure server");
        }

        void IBlobStore.UnarchiveData(RepId repId, long[] revIds)
        {
            throw new NotSupportedException("UnarchiveData is not available on the azure server");
        }

        void IBlobStore.RemoveFilesData(RepId repId, System.Collections.Generic.IList<long> revIds)
        {
            throw new NotSupportedException("UnarchiveData is not available on the azure server");
        }
    }
}
