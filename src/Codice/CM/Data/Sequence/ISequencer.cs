/*
 * Declares id sequences. ISequencer hands out the next ids per repository for changesets, shelves,
 * security path branch entries, objects and ACLs, along with two Repositories-named counters that
 * take no RepId and a sequence snapshot. ICloudSequenceStatus has the same twelve methods, but
 * each also takes an IDbSequenceReader, which exposes the matching counters as int while every id
 * handed out is long.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data.Sequence
{
    public interface ICloudSequenceStatus
    {
        long GetNextRepositoriesObjectId(IDbSequenceReader dbSequenceReader);
        long GetNextRepositoriesAclId(IDbSequenceReader dbSequenceReader);

        long GetNextChangesetId(
            RepId repId,
            IDbSequenceReader dbSequenceReader);

        /// <summary>
        /// Returns a single long for a batch of count, as GetNextRepositoryAclIds does, whereas
        /// GetNextRepositoryObjectIds returns a List&lt;long&gt;.
        /// </summary>
        long GetNextChangesetIds(
            RepId repId,
            int count,
            IDbSequenceReader dbSequenceReader);

        void SetNextChangesetId(
            RepId repId,
            long csetId,
            IDbSequenceReader dbSequenceReader);

        long GetNextShelveId(
            RepId repId,
            IDbSequenceReader dbSequenceReader);

        long GetNextSecurityPathBranchEntryId(
            RepId repId,
            IDbSequenceReader dbSequenceReader);

        long GetNextRepositoryObjectId(
            RepId repId,
            IDbSequenceReader dbSequenceReader);

        List<long> GetNextRepositoryObjectIds(
            RepId repId,
            int count,
            IDbSequenceReader dbSequenceReader);

        long GetNextRepositoryAclId(
            RepId repId,
            IDbSequenceReader dbSequenceReader);

        long GetNextRepositoryAclIds(
            RepId repId,
            int count,
            IDbSequenceReader dbSequenceReader);

        RepositorySequenceSnapshot GetRepositorySequenceSnapshot(
            RepId repId,
            IDbSequenceReader dbSequenceReader);
    }

    /// <summary>
    /// Exposes seven int counters, one per sequence, with no snapshot or setter of its own.
    /// </summary>
    public interface IDbSequenceReader
    {
        int GetRepositoriesObjId();
        int GetRepositoriesAclId();

        int GetRepositoryObjId(RepId repId);
        int GetRepositoryAclId(RepId repId);
        int GetRepositoryChangesetId(RepId repId);
        int GetRepositoryShelveId(RepId repId);
        int GetRepositorySecPathBrEntryId(RepId repId);
    }

    public interface ISequencer
    {
        long GetNextChangesetId(
            RepId repId);

        long GetNextChangesetIds(
            RepId repId,
            int count);

        /// <summary>
        /// The only ISequencer method that writes a sequence value instead of taking the next one.
        /// </summary>
        void SetNextChangesetId(
            RepId repId,
            long csetId);

        long GetNextShelveId(
            RepId repId);

        long GetNextSecurityPathBranchEntryId(
            RepId repId);

        long GetNextRepositoryObjectId(
            RepId repId);

        List<long> GetNextRepositoryObjectIds(
            RepId repId,
            int count);

        long GetNextRepositoryAclId(
            RepId repId);

        long GetNextRepositoryAclIds(
            RepId repId,
            int count);

        long GetNextRepositoriesObjectId();

        long GetNextRepositoriesAclId();

        RepositorySequenceSnapshot GetRepositorySequenceSnapshot(
            RepId repId);
    }
}
