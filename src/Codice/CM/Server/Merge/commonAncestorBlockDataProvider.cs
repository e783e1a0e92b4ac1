/*
 * Answers common-ancestor and merge-link queries from an in-memory cache of changesets keyed by id
 * and merge links grouped by destination changeset, filled from MergeConnectionsData at
 * construction and extendable through AddCset and AddMergeLink. -1 is the null id and 0 the root
 * id. Queries for -1 or an unknown changeset return false, -1, UInt64.MaxValue or null instead of
 * throwing. Cherry-pick links are accepted but ignored. The depth criterion is the changeset's
 * UtcTicks.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.Merge
{
    public class CommonAncestorBlockDataProvider : ICommonAncestorProvider<long>,
        IDynamicMergeInfoProvider
    {
        public CommonAncestorBlockDataProvider(MergeConnectionsData data)
        {
            // Null data leaves both caches empty.
            mData = data;
            mChangesets = new Dictionary<long, MergeChangeset>();
            mLinksTo = new Dictionary<long, List<MergeLink>>();
            if (mData != null)
                CreateHashes();
        }

        public bool ExistsCset(long csetId)
        {
            if (csetId == -1)
                return false;

            MergeChangeset cset = GetChangesetFromCache(csetId);
            if (cset == null)
                return false;
            return true;
        }

        public long GetParentId(long csetId)
        {
            if (csetId == -1)
                return -1;

            MergeChangeset cset = GetChangesetFromCache(csetId);
            if (cset == null)
                return -1;
            return cset.ParentId;
        }

        public ulong GetDepthCriterion(long csetId)
        {
            // The null id and unknown changesets rank as infinitely deep, so they are never
            // preferred as ancestors.
            if (csetId == -1)
                return UInt64.MaxValue;

            // The revision of the EmptyRepoRoot (the root of the repository
            // in an empty repository) is -1. Because of that there needs to be
            // a way to identify that no merge is performed and the best ancestor must
            // be the csetid 0 with the 0 depth, so the empty repo root won't
            // be considered as ancestor. This value isn't fake, because there is
            // a root csetid 0 on every repo created.
            if (csetId == 0)
                return 0;

            MergeChangeset cset = GetChangesetFromCache(csetId);
            if (cset == null)
                return UInt64.MaxValue;
            return cset.UtcTicks;
        }

        public bool IsSameBranch(long srcCsetId, long dstCsetId)
        {
            if (srcCsetId == -1 || dstCsetId == -1)
                return false;

            MergeChangeset src = GetChangesetFromCache(srcCsetId);
            MergeChangeset dst = GetChangesetFromCache(dstCsetId);

            if (src == null || dst == null)
                return false;

            return src.BranchId == dst.BranchId;
        }

        public long GetBranchId(long csetId)
        {
            if (csetId == -1)
                return -1;

            MergeChangeset cset = GetChangesetFromCache(csetId);

            if (cset == null)
                return -1;

            return cset.BranchId;
        }

        public List<MergeLink> FindMergeLinksToChangeset(long csetId)
        {
            // Returns null rather than an empty list for -1 or a changeset with no incoming links;
            // a found list is the cached list itself.
            if (csetId == -1)
                return null;

            List<MergeLink> links;
    	    mLinksTo.TryGetValue(csetId, out links);
            return links;
        }

        public long GetLinkSource(MergeLink link)
        {
            return link.SrcCsetId;
        }

        public long GetNullId()
        {
            return -1;
        }

        public bool IsNullId(long csetId)
        {
            return IsSameId(csetId, GetNullId());
        }

        public bool IsSameId(long csetIdA, long csetIdB)
        {
            return csetIdA == csetIdB;
        }

        public long GetRootId()
        {
            return 0;
        }

        public void AddMergeLink(MergeLink link)
        {
            AddNewMergeLink(link);
        }

        public void AddCset(MergeChangeset cset)
        {
            // Dictionary.Add throws ArgumentException on a duplicate id, unlike CreateHashes,
            // which logs and keeps the first.
            mChangesets.Add(cset.CsetId, cset);
        }

        void CreateHashes()
        {
            if (mData.Changesets != null)
            {
                foreach (MergeChangeset cs in mData.Changesets)
                {
                    // A duplicate id is logged and the first changeset with that id is kept.
                    if (mChangesets.ContainsKey(cs.CsetId))
                    {
                        mLog.ErrorFormat("Duplicated csetId:{0} building the hashes in the CommonAncestorDataProvider", cs.CsetId);
                    }
                    else
                    {
                        mChangesets.Add(cs.CsetId, cs);
                    }
                }
            }

            if (mData.Links != null)
            {
                foreach (MergeLink link in mData.Links)
                {
                    AddNewMergeLink(link);
                }
            }
        }

        void AddNewMergeLink(MergeLink link)
        {
            // Links are grouped by destination: a link from changeset 5 to 9 is stored under key 9
            // and found by FindMergeLinksToChangeset(9).
            if (!mLinksTo.ContainsKey(link.DstCsetId))
                mLinksTo.Add(link.DstCsetId, new List<MergeLink>());
            mLinksTo[link.DstCsetId].Add(link);
        }

        /// <summary>
        /// Cherry-pick links are not stored, so they never appear in FindMergeLinksToChangeset.
        /// </summary>
        public void AddCherryPickMergeLink(MergeLink link)
        {
        }

        public void AddCherryPickSubtractiveLink(MergeLink link)
        {
        }

        /// <summary>
        /// Every changeset lookup goes through this virtual method, so an override changes what all
        /// queries see.
        /// </summary>
        protected virtual MergeChangeset GetChangesetFromCache(long csetId)
        {
            MergeChangeset val;
            if (mChangesets.TryGetValue(csetId, out val))
                return val;
            return null;
        }

        Dictionary<long, MergeChangeset> mChangesets;
        Dictionary<long, List<MergeLink>> mLinksTo;
        MergeConnectionsData mData;

        static readonly ILog mLog = LogManager.GetLogger("FindMerge");
    }
}
