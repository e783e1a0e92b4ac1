/*
 * Branch lookups in one repository, each made under the caller's SEID: listing within a date
 * window, fetching one branch by name or by id, checking that a name exists, and getting the main
 * branch.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    public interface IBranchesQuery
    {
        /// <summary>
        /// Either bound of the window may be null, and target decides whether the window is matched
        /// against branch dates or changeset dates.
        /// </summary>
        IEnumerable<BranchModel> GetAll(
            RepId targetRepId,
            DateTime? start,
            DateTime? end,
            BranchQueryDateTarget target,
            SEID seid);

        BranchModel GetBranch(
            RepId repId,
            string branchName,
            SEID seid);

        BranchModel GetBranch(
            RepId repId,
            int branchId,
            SEID seid);

        bool Exists(RepId repId, string branchName, SEID seid);

        BranchModel GetMainBranch(RepId repId, SEID seid);
    }
}
