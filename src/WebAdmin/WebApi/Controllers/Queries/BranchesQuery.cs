/*
 * Answers branch lookups in one repository for a session SEID and returns BranchModel objects.
 * Single-branch lookups fetch a BranchInfo through ObjectFinder, resolve its owner SEID to a name
 * with the shared SeidNameResolver, and pass both to BuildBranchModel. The list query instead
 * builds a date-interval Query and lets ObjectFinder.FindModelObjects apply the same resolver and
 * builder to every match. A branch that is not found gives null from the single lookups and false
 * from Exists.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public class BranchesQuery : IBranchesQuery
    {
        bool IBranchesQuery.Exists(RepId repId, string branchName, SEID seid)
        {
            return ObjectFinder.FindBranch(repId, branchName, seid) != null;
        }

        IEnumerable<BranchModel> IBranchesQuery.GetAll(
            RepId repId, DateTime? start, DateTime? end, 
            BranchQueryDateTarget dateTarget, SEID seid)
        {
            // Both bounds are nullable and go to QueryBuilder unchanged; GetDateFilterTargetObject
            // picks whether the interval is matched against the branch's own date or its
            // changesets.
            Query query = QueryBuilder.BuildDateIntervalQuerySelectingObject(
                EnumQueryObjectType.Branch, start, end,
                GetDateFilterTargetObject(dateTarget));

            return ObjectFinder.FindModelObjects<BranchInfo, BranchModel>(
                repId, query, mSeidNameResolver, BuildBranchModel, seid);
        }

        BranchModel IBranchesQuery.GetBranch(RepId repId, int branchId, SEID seid)
        {
            BranchInfo branchInfo = ObjectFinder.FindBranch(repId, branchId, seid);
            // When no branch has this id, branchInfo is null, the null-conditional skips reading
            // Owner, and BuildBranchModel then returns null.
            return BuildBranchModel(repId, branchInfo, mSeidNameResolver.ResolveSeidName(branchInfo?.Owner));
        }

        static EnumQueryAttributeType GetDateFilterTargetObject(
            BranchQueryDateTarget dateTarget)
        {
            // Only the Changeset target switches the filter to the branch's changesets; every
            // other value falls back to the branch Date attribute.
            return dateTarget == BranchQueryDateTarget.Changeset ?
                EnumQueryAttributeType.BranchChangesets : EnumQueryAttributeType.Date;
        }

        BranchModel IBranchesQuery.GetBranch(RepId repId, string branchName, SEID seid)
        {
            BranchInfo branchInfo = ObjectFinder.FindBranch(repId, branchName, seid);
            return BuildBranchModel(repId, branchInfo, mSeidNameResolver.ResolveSeidName(branchInfo?.Owner));
        }

        BranchModel IBranchesQuery.GetMainBranch(RepId repId, SEID seid)
        {
            BranchInfo branchInfo = ObjectFinder.FindMainBranch(repId, seid);
            return BuildBranchModel(repId, branchInfo, mSeidNameResolver.ResolveSeidName(branchInfo?.Owner));
        }

        /// <summary>
        /// Used directly by the single lookups and as the builder callback for FindModelObjects.
        /// The owner argument is already a resolved name, so the model never carries a SEID, and
        /// HeadChangeset is taken from the branch's Changeset field.
        /// </summary>
        static BranchModel BuildBranchModel(RepId repId, BranchInfo branchInfo, string owner)
        {
            if (branchInfo == null)
                return null;

            return new BranchModel
            {
                Id = (int)branchInfo.Id,
                Name = branchInfo.BranchName,
                RepositoryId = repId.ToString(),
                HeadChangeset = (int)branchInfo.Changeset,
                Owner = owner,
                Date = branchInfo.UtcTimeStamp,
                Comment = branchInfo.Comment,
                Type = "branch"
            };
        }

        readonly SeidNameResolver mSeidNameResolver = new SeidNameResolver();
    }
}
