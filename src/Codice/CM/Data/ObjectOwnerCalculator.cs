/*
 * Fills in an object's Owner by turning its numeric FIdOwner into a security identifier with
 * SeidReader.GetSeidFromId, using the caller's connections and SeidCache. One method handles
 * Repository and TriggerInfo objects, and the other handles RepObject and several info types. Null
 * input and types not listed are left unchanged.
 */
using Codice.CM.Data.Security;

namespace Codice.CM.Data
{
    internal static class ObjectOwnerCalculator
    {
        /// <summary>
        /// The cache is the last parameter here but the first in CalculateRepOwner, so check the
        /// argument order when calling either method.
        /// </summary>
        internal static void CalculateRepositoresObjectOwner(
            DataConnection dataConn,
            CmConnection conn,
            object obj,
            SeidCache repositoriesSeidCache)
        {
            if (obj == null)
                return;

            // The type checks run in order and only the first match is applied.
            if (obj is Repository)
            {
                Repository repo = (Repository)obj;
                repo.Owner = Data.Security.SeidReader.GetSeidFromId(
                    dataConn, conn, repositoriesSeidCache, repo.FIdOwner);
            }
            else if (obj is Codice.CM.Common.TriggerInfo)
            {
                Codice.CM.Common.TriggerInfo trigInfo = (Codice.CM.Common.TriggerInfo)obj;
                trigInfo.Owner = Data.Security.SeidReader.GetSeidFromId(
                    dataConn, conn, repositoriesSeidCache, trigInfo.FIdOwner);
            }
        }

        internal static void CalculateRepOwner(
            SeidCache repSeidCache,
            DataConnection dataConn,
            CmConnection conn,
            object obj)
        {
            if (obj == null)
                return;

            // Unlike the info types below, a RepObject is looked up even when its FIdOwner is -1.
            if (obj is RepObject)
            {
                RepObject repObj = (RepObject)obj;
                repObj.Owner = Data.Security.SeidReader.GetSeidFromId(
                    dataConn, conn, repSeidCache, repObj.FIdOwner);
            }
            else if (obj is Codice.CM.Common.RepObjectInfo)
            {
                Codice.CM.Common.RepObjectInfo repObjInfo = (Codice.CM.Common.RepObjectInfo)obj;
                // An id of -1 means no owner, so Owner keeps its current value and no lookup is
                // made.
                if (repObjInfo.FIdOwner == -1L)
                    return;

                repObjInfo.Owner = Data.Security.SeidReader.GetSeidFromId(
                    dataConn, conn, repSeidCache, repObjInfo.FIdOwner);
            }
            else if (obj is Codice.CM.Common.Replication.ReplicationLogEntryInfo)
            {
                Codice.CM.Common.Replication.ReplicationLogEntryInfo repLogInfo =
                    (Codice.CM.Common.Replication.ReplicationLogEntryInfo)obj;
                // Uses the same -1 rule as above.
                if (repLogInfo.FIdOwner == -1L)
                    return;

                repLogInfo.Owner = Data.Security.SeidReader.GetSeidFromId(
                    dataConn, conn, repSeidCache, repLogInfo.FIdOwner);
            }
            else if (obj is Codice.CM.Common.Replication.SyncBranchInfo)
            {
                Codice.CM.Common.Replication.SyncBranchInfo syncBranchInfo =
                    (Codice.CM.Common.Replication.SyncBranchInfo)obj;
                // Uses the same -1 rule as above.
                if (syncBranchInfo.FIdOwner == -1L)
                    return;

                syncBranchInfo.Owner = Data.Security.SeidReader.GetSeidFromId(
                    dataConn, conn, repSeidCache, syncBranchInfo.FIdOwner);
            }
        }
    }
}
