/*
 * Builds an in-memory graph of changesets keyed by GUID, with child lists per parent GUID and
 * merge links per source changeset GUID. One builder takes plain merge links and translates their
 * numeric changeset ids to GUIDs using the changesets in the same list. The other starts from a
 * destination head changeset, whose parent GUID comes from a resolver, and adds links that already
 * carry GUIDs. Combine merges another graph into this one. Duplicates are ignored, so the first
 * changeset seen for a GUID wins.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Replication;
using Codice.CM.Common;

namespace Codice.CM.Server.Replication
{
    internal class ReplicatedMergeLink : Common.MergeLink
    {
        public Guid SrcCsetGUID;
        public Guid DstCsetGUID;
    }

    internal class ReplicationConnectionsData
    {
        internal Dictionary<Guid, ReplicatedChangesetInfo> Changesets;
        /// <summary>
        /// Merge links grouped by the GUID of their source changeset.
        /// </summary>
        internal Dictionary<Guid, List<MergeLink>> LinksFrom; 
        /// <summary>
        /// Child changeset GUIDs under their parent's GUID, built only from the ParentGUID stored
        /// on each changeset.
        /// </summary>
        internal Dictionary<Guid, List<Guid>> Children; 

        internal static ReplicationConnectionsData Build(
            IList<ReplicatedChangesetInfo> csets,
            IList<MergeLink> mergeLinks)
        {
            ReplicationConnectionsData data = new ReplicationConnectionsData();
            data.FillHashes(csets, mergeLinks);
            return data;
        }

        /// <summary>
        /// The destination head is added before the source changesets, so if a source changeset
        /// shares its GUID, the head's entry is kept.
        /// </summary>
        internal static ReplicationConnectionsData Build(
            ChangesetInfo dstHeadCset,
            IList<ReplicatedChangesetInfo> srcCsets,
            IList<ReplicatedMergeLink> mergeLinks,
            ISourceChangesetIdToGuidResolver guidResolver)
        {
            ReplicationConnectionsData data = new ReplicationConnectionsData();

            data.AddChangeset(dstHeadCset, guidResolver);
            data.FillHashes(srcCsets, mergeLinks, guidResolver);

            return data;
        }


        /// <summary>
        /// Unlike the other overload, these links already carry GUIDs and are added directly.
        /// Nothing is added when there are no changesets, even if links exist.
        /// </summary>
        void FillHashes(
            IList<ReplicatedChangesetInfo> csets,
            IList<ReplicatedMergeLink> mergeLinks,
            ISourceChangesetIdToGuidResolver guidResolver)
        {
            if (csets == null || csets.Count == 0)
                return;

            foreach (ReplicatedChangesetInfo cset in csets)
            {
                AddChangeset(cset);
            }
            
            if (mergeLinks == null)
                return;

            foreach (ReplicatedMergeLink mergeLink in mergeLinks)
            {
                AddMergeToList(mergeLink);
            }
        }
        /// <summary>
        /// Each link endpoint id is first entered with Guid.Empty and then filled with the GUID of
        /// the matching changeset; ids absent from csets keep Guid.Empty. With a link 12→15 and
        /// only changeset 15 listed, the source stays empty and AddMergeToList drops the link. A
        /// link whose destination alone is missing is kept with an empty DstCsetGUID.
        /// </summary>
        void FillHashes(IList<ReplicatedChangesetInfo> csets, IList<MergeLink> mergeLinks)
        {
            if (csets == null || csets.Count == 0)
                return;

            if (mergeLinks == null)
                mergeLinks = new MergeLink[0];

            Dictionary<long, Guid> hashCsIds = new Dictionary<long, Guid>();

            foreach (MergeLink link in mergeLinks)
            {
                if (!hashCsIds.ContainsKey(link.SrcCsetId))
                    hashCsIds.Add(link.SrcCsetId, Guid.Empty);

                if (!hashCsIds.ContainsKey(link.DstCsetId))
                    hashCsIds.Add(link.DstCsetId, Guid.Empty);
            }

            foreach (ReplicatedChangesetInfo cset in csets)
            {
                AddChangeset(cset);

                if (hashCsIds.ContainsKey(cset.ChangesetId))
                    hashCsIds[cset.ChangesetId] = cset.GUID;
            }

            // Both lookups always succeed because every endpoint id was added in the first loop.
            foreach (MergeLink link in mergeLinks)
            {
                ReplicatedMergeLink rMerge = new ReplicatedMergeLink();
                rMerge.SrcCsetGUID = hashCsIds[link.SrcCsetId];
                rMerge.DstCsetGUID = hashCsIds[link.DstCsetId];
                rMerge.SrcCsetId = link.SrcCsetId;
                rMerge.DstCsetId = link.DstCsetId;
                AddMergeToList(rMerge);
            }
        }

        void AddChangeset(
            ChangesetInfo cs,
            ISourceChangesetIdToGuidResolver guidResolver)
        {
            ReplicatedChangesetInfo csInfo = ReplicatedChangesetInfoBuilder.Build(
                cs, guidResolver.GetGuidFromSourceObjectId(cs.ParentId));

            AddChangeset(csInfo);
        }

        /// <summary>
        /// The first entry for a GUID wins; later duplicates, and their parent link, are ignored.
        /// </summary>
        void AddChangeset(ReplicatedChangesetInfo cset)
        {
            if (Changesets.ContainsKey(cset.GUID))
                return;

            Changesets.Add(cset.GUID, cset);

            AddChildToList(cset);
        }

        /// <summary>
        /// Links without a source GUID cannot be keyed and are dropped.
        /// </summary>
        void AddMergeToList(ReplicatedMergeLink merge)
        {
            if (merge.SrcCsetGUID == Guid.Empty)
                return;

            List<MergeLink> links;
            if (!LinksFrom.TryGetValue(merge.SrcCsetGUID, out links))
            {
                links = new List<MergeLink>();
                LinksFrom[merge.SrcCsetGUID] = links;
            }

            if (links.Contains(merge))
                return;

            links.Add(merge);
        }

        /// <summary>
        /// Changesets with no GUID or no parent GUID get no place in the child lists.
        /// </summary>
        void AddChildToList(ReplicatedChangesetInfo child)
        {
            if (child.GUID == Guid.Empty || child.ParentGUID == Guid.Empty)
                return;

            List<Guid> childs;
            if (!Children.TryGetValue(child.ParentGUID, out childs))
            {
                childs = new List<Guid>();
                Children[child.ParentGUID] = childs;
            }

            if (childs.Contains(child.GUID))
                return;

            childs.Add(child.GUID);
        }

        /// <summary>
        /// Children are not copied directly; they are rebuilt through AddChangeset from each
        /// changeset's ParentGUID. The cast to ReplicatedMergeLink holds because AddMergeToList
        /// only ever stores that type.
        /// </summary>
        internal void Combine(ReplicationConnectionsData data)
        {
            foreach (ReplicatedChangesetInfo ownerCset in data.Changesets.Values)
            {
                AddChangeset(ownerCset);
            }

            foreach (List<MergeLink> links in data.LinksFrom.Values)
            {
                foreach (ReplicatedMergeLink link in links)
                {
                    AddMergeToList(link);
                }
            }
        }

        /// <summary>
        /// Private constructor, so instances come only from the Build methods, which start from
        /// these empty dictionaries.
        /// </summary>
        ReplicationConnectionsData()
        {
            Changesets = new Dictionary<Guid, ReplicatedChangesetInfo>();
            LinksFrom = new Dictionary<Guid, List<MergeLink>>();
            Children = new Dictionary<Guid, List<Guid>>();
        }
    }
}
