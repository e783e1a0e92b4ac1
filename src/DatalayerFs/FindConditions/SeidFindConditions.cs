/*
 * SEID filters that apply a predicate from FieldConditionBuilder to one row field: Data for the
 * name and data filters, IsActive for activation, and IsGroup for group membership. Each Matches
 * calls its delegate once per row with no other checks.
 */
using System;

using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindBySeidNameCondition : IFindCondition<SeidRow>
    {
        bool IFindCondition<SeidRow>.Matches(ref SeidRow current)
        {
            return mNameCondition(current.Data);
        }

        public FindBySeidNameCondition(Func<string, bool> nameCondition)
        {
            mNameCondition = nameCondition;
        }

        private Func<string, bool> mNameCondition;
    }

    internal class FindBySeidActiveCondition : IFindCondition<SeidRow>
    {
        bool IFindCondition<SeidRow>.Matches(ref SeidRow current)
        {
            // Unlike FindBySeidUserActivationStatus, this filter does not exclude groups or the
            // everybody entry; only the delegate decides the result.
            return mActiveCondition(current.IsActive);
        }

        public FindBySeidActiveCondition(Func<bool, bool> activeCondition)
        {
            mActiveCondition = activeCondition;
        }

        private Func<bool, bool> mActiveCondition;
    }

    internal class FindBySeidGroupCondition : IFindCondition<SeidRow>
    {
        bool IFindCondition<SeidRow>.Matches(ref SeidRow current)
        {
            return mGroupCondition(current.IsGroup);
        }

        public FindBySeidGroupCondition(Func<bool, bool> groupCondition)
        {
            mGroupCondition = groupCondition;
        }

        private Func<bool, bool> mGroupCondition;
    }

    internal class FindBySeidDataCondition : IFindCondition<SeidRow>
    {
        bool IFindCondition<SeidRow>.Matches(ref SeidRow current)
        {
            // This tests Data, the same field FindBySeidNameCondition tests.
            // SeidFindConditionBuilder uses this class for both the user name and the user code
            // predicates.
            return mDataCondition(current.Data);
        }

        internal FindBySeidDataCondition(Func<string, bool> dataCondition)
        {
            mDataCondition = dataCondition;
        }

        private Func<string, bool> mDataCondition;
    }
}
