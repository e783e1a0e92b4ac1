/*
 * Removes a repository's data from cloud storage for one organization, with one method for
 * revision data and one for backups. Each method passes the organization id and repository id to
 * the supplied IDeleteFromCloud implementation and logs the byte count it returns. On any
 * exception it logs the message as an error and the stack trace at debug level, then returns
 * normally, so the caller cannot tell from the call whether the deletion worked. Both methods
 * share the one static logger.
 */
using System;
using Codice.CM.Common;
using Codice.LogWrapper;

using DatalayerFs.Cloud;

namespace DatalayerFs.ReposDeletion
{
    internal static class CloudBlobsRepoEraser
    {
        internal static void DeleteCloudBlobs(
            uint orgId, 
            RepId repToTerminate,
            IDeleteFromCloud deleteFromCloudApi)
        {
            try
            {
                UInt64 totalBytesDeleted = deleteFromCloudApi
                    .RepositoryRevisionData(orgId, repToTerminate);

                mLog.InfoFormat("Sucessfully deleted cloud blobs of org [{0}] ; " +
                    "Rep [{1}].Total deleted: {2} bytes",
                    orgId, repToTerminate, totalBytesDeleted);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to erase cloud blobs of org [{0}] ; Rep [{1}]. {2}",
                    orgId, repToTerminate, ex.Message);

                mLog.DebugFormat(ex.StackTrace);
            }
        }

        /// <summary>
        /// Works like DeleteCloudBlobs but calls RepositoryBackups, and the two calls are
        /// independent, so one can fail while the other succeeds.
        /// </summary>
        internal static void DeleteCloudBackups(
            uint orgId,
            RepId repToTerminate,
            IDeleteFromCloud deleteFromCloudApi)
        {
            try
            {
                UInt64 totalBytesDeleted = deleteFromCloudApi
                    .RepositoryBackups(orgId, repToTerminate);

                mLog.InfoFormat("Sucessfully deleted cloud backups of org [{0}] ; " +
                    "Rep [{1}].Total deleted: {2} bytes",
                    orgId, repToTerminate, totalBytesDeleted);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to erase cloud backups of org [{0}] ; Rep [{1}]. {2}",
                    orgId, repToTerminate, ex.Message);

                mLog.DebugFormat(ex.StackTrace);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("CloudBlobsRepoEraser");
    }
}
