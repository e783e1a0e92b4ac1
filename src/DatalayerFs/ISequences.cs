
/*
 * Hands out ids: global repository object ids, and per-repository object, ACL, changeset and
 * shelve ids, with count-taking variants for batches. The bulk-operation object id call pairs with
 * MakePersistentRepositoryObjectIdAfterBulkOperation, and NotifyLastUsedChangesetId reports a
 * changeset id that is already used.
 */
using Codice.CM.Common;
using Codice.CM.Data;

namespace DatalayerFs
{
    public interface ISequences
    {
        int GetNextRepositoriesObjectId();

        int GetNextRepositoriesObjectIds(int count);

        int GetNextRepositoryObjectId(uint orgId, RepId repId);

        int GetNextRepositoryObjectIds(uint orgId, RepId repId, int count);

        int GetNextRepositoryObjectIdForBulkOperation(
            uint orgId, RepId repId);

        void MakePersistentRepositoryObjectIdAfterBulkOperation(
            uint orgId, RepId repId);

        int GetNextRepositoryAclId(uint orgId, RepId repId);

        int GetNextRepositoryAclIds(uint orgId, RepId repId, int count);

        int GetNextChangesetId(uint orgId, RepId repId);

        int GetNextChangesetIds(uint orgId, RepId repId, int count);

        void NotifyLastUsedChangesetId(
            uint orgId, RepId repId, int csetId);

        int GetNextShelveId(uint orgId, RepId repId);
    }
}
