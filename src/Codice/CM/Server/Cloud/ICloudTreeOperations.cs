/*
 * Creates readers, writers and deleted-revision writers for cloud tree storage, each scoped by
 * organization, repository and a transaction Guid. CommitTransaction and RollbackTransaction take
 * that same transaction Guid. MarkChangesetTreeAsDeleted works on one changeset inside a
 * transaction.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using System;

namespace Codice.CM.Server.Cloud
{
    public interface ICloudTreeOperations
    {
        /// <summary>
        /// The resolver maps between SEID values and their numeric ids, as defined by
        /// ISeidResolver.
        /// </summary>
        ICloudTreeWriter CreateTreeWriter(
            string organization,
            RepId repId,
            Guid trId,
            ISeidResolver seidIdResolver);

        ICloudTreeReader CreateTreeReader(
            string organization,
            RepId repId,
            Guid trId,
            ISeidResolver seidResolver);

        ICloudDeletedRevisionWriter CreateDeletedRevisionWriter(
            string organization,
            RepId repId,
            Guid trId);

        void MarkChangesetTreeAsDeleted(
            string organization,
            RepId repId,
            Guid trId,
            long csId);

        /// <summary>
        /// Unlike RollbackTransaction, commit also needs the organization and a usage updater, such
        /// as one made by ITransactionOperations.CreateTransactionUsageUpdater.
        /// </summary>
        void CommitTransaction(
            string organization,
            Guid trId,
            ITransactionUsageUpdater transactionUsageUpdater);

        void RollbackTransaction(Guid trId);
    }
}
