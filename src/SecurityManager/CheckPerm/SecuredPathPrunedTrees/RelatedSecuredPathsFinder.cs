/*
 * Wraps a list of secured path records, pairing each with a SecuredPath built from it once, so
 * paths can be matched repeatedly without rebuilding matchers. Build is the only way to create
 * one. A null list yields an empty finder whose AreSecuredPathsDefined is false, and callers use
 * that to skip all further permission work.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data.Security;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    internal class RelatedSecuredPathsFinder
    {
        internal bool AreSecuredPathsDefined
        {
            get
            {
                return mExtendedSecPaths.Count > 0;
            }
        }

        internal static RelatedSecuredPathsFinder Build(
            IList<SecuredPathInfo> securedPathInfos)
        {
            RelatedSecuredPathsFinder result = new RelatedSecuredPathsFinder();
            result.Initialize(securedPathInfos);
            return result;
        }

        /// <summary>
        /// Linear scan over every secured path. Returns an empty list, never null, when none
        /// applies, and keeps the order of the input list.
        /// </summary>
        internal List<SecuredPathInfo> GetRelatedSecuredPaths(string path)
        {
            List<SecuredPathInfo> result = new List<SecuredPathInfo>();

            foreach (ExtendedSecuredPathInfo extSecPath in mExtendedSecPaths)
            {
                if (!extSecPath.SecPath.AppliesToPath(false, path))
                    continue;

                result.Add(extSecPath.SecPathInfo);
            }

            return result;
        }

        internal IList<SecuredPathInfo> GetSecuredPaths()
        {
            // Preallocated to the known count; hands back the original info objects in input
            // order.
            IList<SecuredPathInfo> result = new List<SecuredPathInfo>(mExtendedSecPaths.Count);

            foreach (ExtendedSecuredPathInfo extSecPath in mExtendedSecPaths)
            {
                result.Add(extSecPath.SecPathInfo);
            }

            return result;
        }

        RelatedSecuredPathsFinder() { }

        /// <summary>
        /// Keeps the raw info next to its matcher so results can return the same info objects the
        /// caller passed in.
        /// </summary>
        class ExtendedSecuredPathInfo
        {
            internal SecuredPathInfo SecPathInfo;
            internal SecuredPath SecPath;
        }

        void Initialize(IList<SecuredPathInfo> securedPathInfos)
        {
            if (securedPathInfos == null)
            {
                // An empty finder is still usable: both queries then return empty lists.
                return;
            }

            foreach (SecuredPathInfo securedPathInfo in securedPathInfos)
            {
                ExtendedSecuredPathInfo extSecPath = new ExtendedSecuredPathInfo();
                extSecPath.SecPathInfo = securedPathInfo;
                extSecPath.SecPath = new SecuredPath(securedPathInfo);
                mExtendedSecPaths.Add(extSecPath);
            }
        }

        IList<ExtendedSecuredPathInfo> mExtendedSecPaths = new List<ExtendedSecuredPathInfo>();
    }
}
