/*
 * Builds a revision filter from an owner-name condition in two passes. First,
 * FindByChangesetOwner's condition is run over the repository's changesets file through
 * ChangesetReader, and the ids of the matching changesets are gathered into a set. Then revisions
 * are matched by whether their changeset id is in that set. The file read happens inside Build,
 * not while rows are being tested.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class FindByRevisionOwner
    {
        internal static IFindCondition<RevisionRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> ownerCondition,
            StorageFiles storageFiles)
        {
            IFindCondition<ChangesetRow> findChangesetsByOwnerCondition =
                FindByChangesetOwner.Build(
                    orgId,
                    repId,
                    ownerCondition,
                    storageFiles);

            List<ChangesetRow> changesetsFoundByOwner = ChangesetReader.Read(
                findChangesetsByOwnerCondition,
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            // Duplicate changeset ids collapse here. If no changeset passes the owner test, the
            // set stays empty and no revision matches.
            HashSet<int> changesetIds = new HashSet<int>();
            foreach (ChangesetRow changesetRow in changesetsFoundByOwner)
            {
                changesetIds.Add(changesetRow.ChangesetId);
            }

            return new FindByRevisionChangesetIds(changesetIds);
        }
    }
}
