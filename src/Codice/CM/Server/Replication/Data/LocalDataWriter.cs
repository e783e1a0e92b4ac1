/*
 * Stores a replicated DataPacket into the local blob store under the given repository and
 * transaction, and logs the write time to a performance counter.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Server.PerfCounters;

namespace Codice.CM.Server.Replication.Data
{
    internal class LocalDataWriter : IReplicationDataWriter
    {
        internal LocalDataWriter(
            RepId repId, LocalCallContext localCallContext, IObjectTranslator objTranslator, Guid trId)
        {
            mRepId = repId;
            mLocalCallContext = localCallContext;
            mObjTranslator = objTranslator;
            mTrId = trId;
        }

        public void WriteObjectsData(DataPacket packet)
        {
            if (packet == null)
                return;

            // This is set before inserting so the store fails on any data in the packet that was
            // not decrypted.
            packet.EnableFailOnNotDecryptedData();

            mLocalCallContext.Set();

            int startTime = Environment.TickCount;

            // With the file-system data layer, the transaction is registered as pending to finish
            // before the insert.
            if (Datalayer.IsFsDatalayer)
                Datalayer.RegisterTransactionPendingToFinish(mTrId);

            DataStoreFactory.GetBlobStore().InsertDataPacket(mRepId, packet, mObjTranslator, false);
            // The measured time starts before that registration, so it covers it as well as the
            // insert.
            BlobPerformance.Counter.LogWriteTime(startTime);
        }

        readonly RepId mRepId;
        readonly Guid mTrId;
        readonly LocalCallContext mLocalCallContext;
        readonly IObjectTranslator mObjTranslator;
    }
}
