/*
 * Answers changeset lookups in one repository for a session SEID and returns ChangesetModel
 * objects. Existence checks go straight to ObjectFinder by numeric id or by GUID. Listing and
 * fetching by id both build a Query and hand it to ObjectFinder.FindModelObjects, together with
 * the shared SeidNameResolver and BuildChangesetModel, which turns each ChangesetExtendedInfo and
 * its resolved owner name into a model.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public class ChangesetsQuery : IChangesetsQuery
    {
        bool IChangesetsQuery.Exists(RepId repId, int changesetId, SEID seid)
        {
            return ObjectFinder.FindChangeset(repId, changesetId, seid) != null;
        }

        bool IChangesetsQuery.Exists(RepId repId, Guid csetGuid, SEID seid)
        {
            return ObjectFinder.FindChangeset(repId, csetGuid, seid) != null;
        }

        IEnumerable<ChangesetModel> IChangesetsQuery.GetAll(RepId repId, DateTime? start, DateTime? end, SEID seid)
        {
            // Both bounds are nullable and are passed to QueryBuilder unchanged, so either end of
            // the interval may be left open.
            Query query = QueryBuilder.BuildDateIntervalQuery(EnumQueryObjectType.Changeset, start, end);
            return ObjectFinder.FindModelObjects<ChangesetExtendedInfo, ChangesetModel>(
                repId, query, mSeidNameResolver, BuildChangesetModel, seid);
        }

        /// <summary>
        /// Null when no changeset has this id.
        /// </summary>
        ChangesetModel IChangesetsQuery.GetChangeset(RepId repId, int changesetId, SEID seid)
        {
            Query query = QueryBuilder.BuildChangesetIdQuery(changesetId);
            // The id query goes through the same model-building path as GetAll, and FirstOrDefault
            // keeps only the first built model.
            return ObjectFinder.FindModelObjects<ChangesetExtendedInfo, ChangesetModel>(
                repId, query, mSeidNameResolver, BuildChangesetModel, seid).FirstOrDefault();
        }

        /// <summary>
        /// Id and ChangesetId come from separate fields of the info and stay separate in the model.
        /// The Guid is only available on the extended info, which is why both queries request
        /// ChangesetExtendedInfo rather than a plainer changeset type.
        /// </summary>
        static ChangesetModel BuildChangesetModel(RepId repId, ChangesetExtendedInfo csetInfo, string owner)
        {
            return new ChangesetModel
            {
                // BranchChangeset fields
                Id = (int)csetInfo.Id,
                ChangesetId = (int)csetInfo.ChangesetId,
                // Changeset fields
                RepositoryId = repId.ToString(),
                ParentChangesetId = (int)csetInfo.ParentId,
                Branch = csetInfo.BranchName,
                Owner = owner,
                Date = csetInfo.UtcTimeStamp,
                Comment = csetInfo.Comment,
                // Changeset Extended Info
                Guid = csetInfo.GUID,
                Type = "changeset"
            };
        }

        readonly SeidNameResolver mSeidNameResolver = new SeidNameResolver();
    }
}
