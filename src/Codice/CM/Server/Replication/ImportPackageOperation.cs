/*
 * Server-side replication operation that imports a package file into a repository through a
 * Pusher. The pusher is created in the constructor by the virtual GetPusher, so an override runs
 * before any derived constructor body. Execute pushes under a kept-alive long transaction and
 * marks the operation finished only on success. SetData writes incoming data packets to the blob
 * store on behalf of the pusher and records the write time, while status, cancellation and the
 * pushed-file queries are passed through to the pusher.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server.PerfCounters;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    public class ImportPackageOperation : ReplicationOperation
    {
        public ImportPackageOperation(
            RepId repId,
            string packageFile,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            TimeSpan timespan)
        {
            mRepId = repId;
            mPusher = GetPusher(repId, packageFile, translationMode, translationTable, timespan);
        }

        public override ReplicationOperationBasicInfo GetReplicationOperationInfo()
        {
            return mPusher.ReplicationOperationBasicInfo;
        }

        public override RepId GetOperationRepId()
        {
            return mRepId;
        }

        /// <summary>
        /// Virtual so a subclass can supply another Pusher; the default passes every argument
        /// through unchanged.
        /// </summary>
        protected virtual Pusher GetPusher(
            Codice.CM.Common.RepId repId,
            string packageFile,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            TimeSpan timespan)
        {
            return new Pusher(repId, packageFile, translationMode, translationTable, timespan);
        }

        internal override void Execute()
        {
            // The implict transaction will be kept alive; in a new
            // transaction Push may flush modified session objects, and WRITE LOCK tables overwriting
            // data added in previous transactions

            int iSavedLongTransactionKeepAlive =
                DataManagerFactory.Get().SetLongTransactionKeepAlive();

            try
            {
                mPusher.Push();

                // Skipped when Push throws, so a failed import is never marked finished.
                SetAsFinished();
            }
            finally
            {
                // Always restores the keep-alive value saved before the push, whether Push
                // succeeded or threw.
                DataManagerFactory.Get().RestoreTransactionKeepAlive(iSavedLongTransactionKeepAlive);
            }
        }

        protected override ReplicationStatus DoGetStatus()
        {
            return mPusher.GetStatus();
        }

        internal override void Cancel()
        {
            mPusher.Cancel();
            mPusher.WaitForCancel();
        }

        internal IList GetPushedFileRevisions()
        {
            return mPusher.GetSrcFileRevisions();
        }

        internal void SetData(
            Codice.CM.Common.RepId repId, DataPacket packet, bool bCheckDataExists)
        {
            // Environment.TickCount is the start time in milliseconds, passed to the blob counter
            // after the insert.
            int iOpSt = Environment.TickCount;
            DataStoreFactory.GetBlobStore().InsertDataPacket(
                repId, packet, mPusher, bCheckDataExists);
            BlobPerformance.Counter.LogWriteTime(iOpSt);
        }

        internal IList<PushedFile> GetPushedFiles()
        {
            return mPusher.GetPushedFiles();
        }

        Pusher mPusher;
        RepId mRepId;
    }
}
