/*
 * Static entry point that forwards cloud tree work to one ICloudTreeOperations implementation
 * installed through Set: creating tree readers and writers and deleted-revision writers, marking a
 * changeset tree as deleted, and committing or rolling back a transaction. Every forwarding call
 * except RollbackTransaction first resolves the organization of the current context and passes it
 * along, so those calls throw a CmException when no organization is set. Set must run before any
 * other member, because the stored implementation starts out null.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server.Cloud
{
    public static class CloudTreeOperations
    {
        /// <summary>
        /// Replaces the single implementation shared by every caller of this class.
        /// </summary>
        public static void Set(ICloudTreeOperations operations)
        {
            mCloudOperations = operations;
        }

        public static ICloudTreeWriter GetTreeWriter(
            RepId repId, Guid trId, ISeidResolver seidIdResolver)
        {
            return mCloudOperations.CreateTreeWriter(
                GetOrganization(), repId, trId, seidIdResolver);
        }

        /// <summary>
        /// Reads outside any transaction by passing Constants.NO_TRANSACTION as the transaction id.
        /// </summary>
        public static ICloudTreeReader GetTreeReader(
            RepId repId, ISeidResolver seidResolver)
        {
            return mCloudOperations.CreateTreeReader(
                GetOrganization(), repId, Constants.NO_TRANSACTION, seidResolver);
        }

        public static ICloudTreeReader GetTreeReader(
            RepId repId, Guid trId, ISeidResolver seidResolver)
        {
            return mCloudOperations.CreateTreeReader(
                GetOrganization(), repId, trId, seidResolver);
        }

        public static ICloudDeletedRevisionWriter GetDeletedRevisionWriter(
            RepId repId, Guid trId)
        {
            return mCloudOperations.CreateDeletedRevisionWriter(
                GetOrganization(), repId, trId);
        }

        public static void MarkChangesetTreeAsDeleted(
            RepId repId, Guid trId, long csId)
        {
            mCloudOperations.MarkChangesetTreeAsDeleted(
                GetOrganization(), repId, trId, csId);
        }

        public static void CommitTransaction(
            Guid trId, ITransactionUsageUpdater transactionUsageUpdater)
        {
            mCloudOperations.CommitTransaction(
                GetOrganization(), trId, transactionUsageUpdater);
        }

        /// <summary>
        /// Unlike the other operations, rollback passes no organization, so it still works when the
        /// current context has none.
        /// </summary>
        public static void RollbackTransaction(Guid trId)
        {
            mCloudOperations.RollbackTransaction(trId);
        }

        /// <summary>
        /// A null or empty organization raises CmException("MISSING_ORGANIZATION") instead of
        /// passing an empty organization downstream.
        /// </summary>
        static string GetOrganization()
        {
            string organization = OrganizationContext.GetCurrentOrganization();

            if (string.IsNullOrEmpty(organization))
                throw new CmException("MISSING_ORGANIZATION");

            return organization;
        }

        static ICloudTreeOperations mCloudOperations;
    }
}
