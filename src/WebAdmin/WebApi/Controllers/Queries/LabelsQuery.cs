/*
 * Answers label requests for a repository: existence checks, listing within an optional date
 * interval, single lookup and creation. Lookups go through ObjectFinder. Every returned model
 * passes through BuildLabelModel, which receives the owner already resolved from a SEID to a name.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server;

using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Requests;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal class LabelsQuery : ILabelsQuery
    {
        /// <summary>
        /// A label exists when the lookup by name returns any info.
        /// </summary>
        bool ILabelsQuery.Exists(RepId repId, string labelName, SEID seid)
        {
            return ObjectFinder.FindLabel(repId, labelName, seid) != null;
        }

        IEnumerable<LabelModel> ILabelsQuery.GetAll(
            RepId repId,
            DateTime? start,
            DateTime? end,
            SEID seid)
        {
            // A null start or end leaves that side of the interval open, and with both null every
            // label matches.
            Query query = QueryBuilder.BuildDateIntervalQuery(
                EnumQueryObjectType.Marker, start, end);

            // The server query runs now, but each LabelModel is built only when the caller
            // enumerates the result.
            return ObjectFinder.FindModelObjects<MarkerExtendedInfo, LabelModel>(
                repId, query, mSeidNameResolver, BuildLabelModel, seid);
        }

        LabelModel ILabelsQuery.GetLabel(RepId repId, string labelName, SEID seid)
        {
            MarkerInfo info = ObjectFinder.FindLabel(repId, labelName, seid);

            if (info == null)
                return null;

            // Resolves just this label's owner instead of a batch.
            return BuildLabelModel(repId, info, mSeidNameResolver.ResolveSeidName(info.Owner));
        }

        static LabelModel BuildLabelModel(
            RepId repId, MarkerInfo labelInfo, string owner)
        {
            // Type is fixed to "label", and the repository id is stored in its string form.
            return new LabelModel
            {
                Id = (int)labelInfo.Id,
                Name = labelInfo.Name,
                RepositoryId = repId.ToString(),
                Changeset = (int)labelInfo.Changeset,
                Owner = owner,
                Date = labelInfo.UtcTimeStamp,
                Comment = labelInfo.Comment,
                Type = "label",
                Guid = labelInfo.GUID
            };
        }

        void ILabelsQuery.Create(RepId repId, CreateLabelRequest createLabelRequest, SEID seid)
        {
            LabelsControl.CreateLabel(repId, createLabelRequest, seid);
        }

        readonly SeidNameResolver mSeidNameResolver = new SeidNameResolver();
    }
}
