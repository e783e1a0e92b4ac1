/*
 * Builds one folder-backed, multi-instance lock storage per repository. The transaction folder and
 * lock path for the organization and repository come from ShareFolder.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.Lock
{
    public class MultiInstanceRepositoryLockStorageBuilder
        : IRepositoryLockStorageBuilder
    {
        internal MultiInstanceRepositoryLockStorageBuilder(
            IGetOrganizationId getOrganizationId)
        {
            mGetOrganizationId = getOrganizationId;
        }

        IRepositoryLockStorage IRepositoryLockStorageBuilder.Build(RepId repId)
        {
            // Without an organization provider, organization 0 is used for the folder and lock
            // path.
            uint orgId = mGetOrganizationId == null
                ? 0
                : Organizations.GetOrganizationId(mGetOrganizationId);

            return new MultiInstanceRepositoryLockStorage(
                ShareFolder.Get().GetTransactionFolder(orgId, repId),
                ShareFolder.Get().GetLockPathForRepObject(orgId, repId, "transaction"));
        }

        IGetOrganizationId mGetOrganizationId;
    }
}
