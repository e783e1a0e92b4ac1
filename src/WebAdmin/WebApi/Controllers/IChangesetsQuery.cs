/*
 * Changeset lookups in a repository under the caller's SEID: listing within nullable start and end
 * dates, fetching one by id, and testing existence either by numeric id or by Guid.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    public interface IChangesetsQuery
    {
        IEnumerable<ChangesetModel> GetAll(
            RepId targetRepId,
            DateTime? start,
            DateTime? end,
            SEID seid);

        ChangesetModel GetChangeset(
            RepId repId,
            int changesetId,
            SEID seid);

        bool Exists(RepId repId, int changesetId, SEID seid);

        bool Exists(
            RepId repId,
            Guid csetGuid,
            SEID seid);
    }
}
