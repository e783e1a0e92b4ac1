/*
 * Filters SEID rows by id, by a set of ids, by data and group flag (one pair or several), or by
 * user activation state. The data matches also require the group flag to agree, so a user and a
 * group with the same data string are treated as different entries.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindBySeidId : IFindCondition<SeidRow>
    {
        bool IFindCondition<SeidRow>.Matches(ref SeidRow current)
        {
            return current.Id == mTargetId;
        }

        internal FindBySeidId(int id)
        {
            mTargetId = id;
        }

        private int mTargetId;
    }

    internal class FindByGroupSeidData : IFindCondition<SeidRow>
    {
        bool IFindCondition<SeidRow>.Matches(ref SeidRow current)
        {
            // This is a linear scan over the target SEIDs for each row. The enumerable is stored
            // as given and enumerated again for every row, so a lazily built sequence is
            // re-evaluated each time.
            foreach (SEID seid in mTargetSeids)
            {
                if (current.Data == seid.Data &&
                    current.IsGroup == seid.IsGroup)
                {
                    return true;
                }
            }
            return false;
        }

        internal FindByGroupSeidData(IEnumerable<SEID> seids)
        {
            mTargetSeids = seids;
        }

        private IEnumerable<SEID> mTargetSeids;
    }

    internal class FindBySeidData : IFindCondition<SeidRow>
    {
        bool IFindCondition<SeidRow>.Matches(ref SeidRow current)
        {
            return current.Data == mTargetData
            && mbTargetIsGroup == current.IsGroup;
        }

        internal FindBySeidData(string data, bool isGroup)
        {
            mTargetData = data;
            mbTargetIsGroup = isGroup;
        }

        private string mTargetData;
        private bool mbTargetIsGroup;
    }

    internal class FindBySeidIds : IFindCondition<SeidRow>
    {
        bool IFindCondition<SeidRow>.Matches(ref SeidRow current)
        {
            return mTargetSeidIds.Contains(current.Id);
        }

        internal FindBySeidIds(HashSet<int> seidIds)
        {
            // The set is kept by reference rather than copied, so changes the caller makes
            // afterwards affect matching.
            mTargetSeidIds = seidIds;
        }

        private HashSet<int> mTargetSeidIds;
    }

    internal class FindBySeidUserActivationStatus : IFindCondition<SeidRow>
    {
        bool IFindCondition<SeidRow>.Matches(ref SeidRow current)
        {
            // Only non-group entries are considered, and the everybody entry is excluded by its
            // data, so it never counts as an active or an inactive user.
            return !current.IsGroup &&
                   current.Data != SEIDConsts.EVERYBODY_SEID.Data &&
                   current.IsActive == mbShouldBeActive;
        }

        internal FindBySeidUserActivationStatus(bool bShouldBeActive)
        {
            mbShouldBeActive = bShouldBeActive;
        }

        private bool mbShouldBeActive;
    }
}
