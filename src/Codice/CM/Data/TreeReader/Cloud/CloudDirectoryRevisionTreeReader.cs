/*
 * Reads the tree below one directory revision from cloud storage, looked up by the revision's id
 * and its changeset. It pairs a repository connection with a SeidResolver and a cloud tree reader.
 * On success it logs the load time to the "Azure" logger. In finally it releases the connection,
 * closes the reader and records the elapsed milliseconds under the "ReadDirectoryTree" counter.
 */
using System;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

using Codice.CM.Data.Cloud;
using Codice.CM.Data.Security;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.PerfCounters;

namespace Codice.CM.Data.TreeReader.Cloud
{
    internal static class CloudDirectoryRevisionTreeReader
    {
        internal static TreeNode Read(
            RepId repId, RevisionInfo revInfo, DataConnection dataConn,
            RepositorySeidCache repositorySeidCache)
        {
            // Environment.TickCount is in milliseconds. Subtracting two int readings stays correct
            // across its wraparound for intervals shorter than about 24.8 days.
            int beginTime = Environment.TickCount;

            Guid transactionId = CmCallContext.Current.GetCurrentTransaction();

            ISeidResolver seidResolver = null;
            ICloudTreeReader reader = null;
            CmConnection conn = dataConn.GetRepositoryConnection(repId);

            try
            {
                seidResolver = new SeidResolver(
                    repositorySeidCache.GetCache(repId),
                    dataConn,
                    conn);

                reader = CloudTreeOperations.GetTreeReader(repId, transactionId, seidResolver);

                TreeNode directoryTree = reader.ReadDirectoryRevisionTree(
                    revInfo.Id, revInfo.Changeset);

                // This log line is written only when the read succeeds.
                mLog.InfoFormat("Tree for directory revision {0}@{1} loaded in {2} ms",
                    revInfo.Id, repId, Environment.TickCount - beginTime);

                return directoryTree;
            }
            finally
            {
                dataConn.ReleaseConnection(conn);

                if (reader != null)
                    reader.Close();

                // Because this runs in finally, failed reads are timed and recorded too.
                OperationsPerfCounters.RecordOperationExecution(
                    "ReadDirectoryTree",
                    (Environment.TickCount - beginTime));
            }
        }

        static ILog mLog = LogManager.GetLogger("Azure");
    }
}
