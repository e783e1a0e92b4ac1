/*
 * Builds diffs for a repository under the caller's SEID. The DiffModel methods take both the
 * repository name and its RepId and compare a branch, a label, one changeset by Guid or by id, or
 * a pair of changeset ids. The RevisionDiffModel methods compare two revisions, with a flag for
 * semantic diffing, or the xlink at a path between two changesets.
 */
using System;

using Codice.CM.Common;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    public interface IDiffQuery
    {
        DiffModel DiffBranch(
            string repoName,
            RepId repId,
            string branchName,
            SEID seid);

        DiffModel DiffLabel(
            string repoName,
            RepId repId,
            string labelName,
            SEID seid);

        DiffModel DiffChangeset(
            string repoName,
            RepId repId,
            Guid csetGuid,
            SEID seid);

        DiffModel DiffChangeset(
            string repoName,
            RepId repId,
            int changesetId,
            SEID seid);

        DiffModel DiffChangesets(
            string repoName,
            RepId repId,
            int srcCsetId,
            int dstCsetId,
            SEID seid);

        RevisionDiffModel DiffRevisions(
            RepId repId,
            int srcRevId,
            int dstRevId,
            bool isSemantic,
            SEID seid);

        RevisionDiffModel DiffXlinks(
            RepId repId,
            int srcCsetId,
            int dstCsetId,
            string path,
            SEID seid);
    }
}
