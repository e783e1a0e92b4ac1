/*
 * Caches a Permission for each ordered list of secured paths. The custom comparer keys entries by
 * the sequence of element Ids rather than by list reference, so two separately built lists with
 * the same Ids in the same order share one entry. Get returns null on a miss. Set uses Add, so
 * setting a key that is already present throws ArgumentException.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    internal class SecuredPathListPermissionCache
    {
        internal void Set(List<SecuredPathInfo> secPaths, Permission permission)
        {
            mCache.Add(secPaths, permission);
        }

        internal Permission Get(List<SecuredPathInfo> secPaths)
        {
            Permission result;
            if (!mCache.TryGetValue(secPaths, out result))
                return null;
            return result;
        }

        /// <summary>
        /// A list's Ids must not change after it has been used as a key, or its entry can no longer
        /// be found by hash.
        /// </summary>
        Dictionary<List<SecuredPathInfo>, Permission> mCache =
            new Dictionary<List<SecuredPathInfo>, Permission>(SecuredPathListComparer.Comparer);

        class SecuredPathListComparer : IEqualityComparer<List<SecuredPathInfo>>
        {
            internal static readonly SecuredPathListComparer Comparer = new SecuredPathListComparer();

            /// <summary>
            /// Order matters: [1,2] and [2,1] are different keys. Two empty lists are equal.
            /// </summary>
            bool IEqualityComparer<List<SecuredPathInfo>>.Equals(List<SecuredPathInfo> x, List<SecuredPathInfo> y)
            {
                if (x.Count != y.Count)
                    return false;

                for (int i = 0; i < x.Count; i++)
                {
                    if (x[i].Id != y[i].Id)
                        return false;
                }

                return true;
            }

            /// <summary>
            /// A single-element list hashes to that Id's hash alone. Longer lists start at 19 and
            /// apply hash*33 ^ idHash for each element, with * binding tighter than ^. For Id
            /// hashes 1 then 2: 19*33=627, 627^1=626; 626*33=20658, 20658^2=20656. An empty list
            /// hashes to 19.
            /// </summary>
            int IEqualityComparer<List<SecuredPathInfo>>.GetHashCode(List<SecuredPathInfo> obj)
            {
                if (obj.Count == 1)
                    return obj[0].Id.GetHashCode();

                unchecked
                {
                    int hash = 19;
                    foreach (SecuredPathInfo element in obj)
                        hash = hash * 33 ^ element.Id.GetHashCode();

                    return hash;
                }
            }
        }
    }
}
