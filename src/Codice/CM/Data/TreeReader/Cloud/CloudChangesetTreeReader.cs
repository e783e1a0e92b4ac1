/*
 * Reads complete changeset trees from cloud storage, either for one changeset or for an array of
 * them. Both Read overloads follow the same order of steps. They take a repository connection,
 * build a cloud tree reader whose SeidResolver is bound to that connection and to the repository's
 * seid cache, read, and then in finally release the connection and close the reader. The reader is
 * obtained for the transaction of the current call context.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;

using Codice.CM.Data.Cloud;
using Codice.CM.Data.Security;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;

namespace Codice.CM.Data.TreeReader.Cloud
{
    internal static class CloudChangesetTreeReader
    {
        internal static TreeNode Read(
            RepId repId, long csetId, DataConnection dataConn,
            RepositorySeidCache repositorySeidCache)
        {
            CmConnection conn = dataConn.GetRepositoryConnection(repId);

            ICloudTreeReader reader = null;

            try
            {
                reader = BuildTreeReader(repId, dataConn, repositorySeidCache, conn);

                return reader.ReadCompleteTree(csetId);
            }
            finally
            {
                // The connection is released before the reader is closed. If BuildTreeReader
                // throws, reader is still null and only the connection is released.
                dataConn.ReleaseConnection(conn);

                if (reader != null)
                    reader.Close();
            }
        }

        internal static TreeNode[] Read(
            RepId repId, long[] csetIds, DataConnection dataConn,
            RepositorySeidCache repositorySeidCache)
        {
            ICloudTreeReader reader = null;

            CmConnection conn = dataConn.GetRepositoryConnection(repId);

            try
            {
                reader = BuildTreeReader(repId, dataConn, repositorySeidCache, conn);

                // The batch read shares one connection and one reader for all the changeset ids.
                return reader.ReadCompleteTrees(csetIds);
            }
            finally
            {
                dataConn.ReleaseConnection(conn);

                if (reader != null)
                    reader.Close();
            }
        }

        static ICloudTreeReader BuildTreeReader(
            RepId repId, DataConnection dataConn,
            RepositorySeidCache repositorySeidCache,
            CmConnection conn)
        {
            // The resolver uses the caller's connection, so it is only usable until the calling
            // Read releases that connection.
            ISeidResolver seidResolver = new SeidResolver(
                repositorySeidCache.GetCache(repId), dataConn, conn);

            // The reader is tied to whatever transaction CmCallContext.Current holds on the
            // calling thread.
            return CloudTreeOperations.GetTreeReader(
                repId, CmCallContext.Current.GetCurrentTransaction(), seidResolver);
        }
    }
}
