/*
 * Secured-path filters, each applying one typed predicate to a single row field: id, path,
 * timestamp, tag or owner. The first four call their stored delegate once per row. The owner
 * filter works differently. It turns its name test into a set of SEID ids through SeidQuery once,
 * when it is built, and then checks each row's OwnerId against that set. Its constructor is
 * private, so it can only be created through Build.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindBySecuredPathIdCondition : IFindCondition<SecuredPathRow>
    {
        bool IFindCondition<SecuredPathRow>.Matches(ref SecuredPathRow current)
        {
            return mIdCondition(current.Id);
        }

        internal FindBySecuredPathIdCondition(Func<int, bool> idCondition)
        {
            mIdCondition = idCondition;
        }

        private Func<int, bool> mIdCondition;
    }

    internal class FindBySecuredPathCondition : IFindCondition<SecuredPathRow>
    {
        bool IFindCondition<SecuredPathRow>.Matches(ref SecuredPathRow current)
        {
            return mPathCondition(current.Path);
        }

        internal FindBySecuredPathCondition(Func<string, bool> pathCondition)
        {
            mPathCondition = pathCondition;
        }

        private Func<string, bool> mPathCondition;
    }

    internal class FindBySecuredPathDateCondition
        : IFindCondition<SecuredPathRow>
    {
        bool IFindCondition<SecuredPathRow>.Matches(ref SecuredPathRow current)
        {
            return mDateCondition(current.Timestamp);
        }

        internal FindBySecuredPathDateCondition(Func<long, bool> dateCondition)
        {
            mDateCondition = dateCondition;
        }

        private Func<long, bool> mDateCondition;
    }

    internal class FindBySecuredPathTagCondition : IFindCondition<SecuredPathRow>
    {
        bool IFindCondition<SecuredPathRow>.Matches(ref SecuredPathRow current)
        {
            return mTagCondition(current.Tag);
        }

        internal FindBySecuredPathTagCondition(Func<string, bool> tagCondition)
        {
            mTagCondition = tagCondition;
        }

        private Func<string, bool> mTagCondition;
    }

    internal class FindBySecuredPathOwner : IFindCondition<SecuredPathRow>
    {
        bool IFindCondition<SecuredPathRow>.Matches(ref SecuredPathRow current)
        {
            // Rows are matched by owner id only; the owner name test has already been applied when
            // the set was built.
            return mOwnerIds.Contains(current.OwnerId);
        }

        private FindBySecuredPathOwner(HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        internal static IFindCondition<SecuredPathRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> ownerNameCondition,
            StorageFiles storageFiles)
        {
            // The SEID lookup runs here, once, so Matches stays a set lookup for each row.
            return new FindBySecuredPathOwner(
                SeidQuery.FindRepositorySeidIdsForName(
                    orgId, repId, ownerNameCondition, storageFiles));
        }

        private HashSet<int> mOwnerIds;
    }
}
