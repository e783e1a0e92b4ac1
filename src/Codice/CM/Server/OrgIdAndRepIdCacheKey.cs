/*
 * Pairs an organization id with a repository id for use as a dictionary key, with a comparer that
 * requires both parts to match.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server
{
    public struct OrgIdAndRepIdCacheKey
    {
        public readonly uint mOrgId;
        public readonly RepId mRepId;

        public OrgIdAndRepIdCacheKey(
            uint orgId,
            RepId repId)
        {
            mOrgId = orgId;
            mRepId = repId;
        }
    }

    public class OrgIdAndRepIdCacheKeyEqualityComparer :
        IEqualityComparer<OrgIdAndRepIdCacheKey>
    {
        bool IEqualityComparer<OrgIdAndRepIdCacheKey>.Equals(
            OrgIdAndRepIdCacheKey x, OrgIdAndRepIdCacheKey y)
        {
            if (x.mOrgId != y.mOrgId)
                return false;

            return x.mRepId.Equals(y.mRepId);
        }

        /// <summary>
        /// The hash uses only the repository id, so keys that differ only in organization fall into
        /// the same bucket and are told apart by Equals.
        /// </summary>
        int IEqualityComparer<OrgIdAndRepIdCacheKey>.GetHashCode(OrgIdAndRepIdCacheKey obj)
        {
            return obj.mRepId.GetHashCode();
        }
    }
}
