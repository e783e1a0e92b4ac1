/*
 * Reads secured paths for a repository, all of them or one by id.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface ISecuredPathQuery
    {
        IList<SecuredPathInfo> GetAllSecuredPaths(RepId repId);

        SecuredPathInfo LoadSecuredPath(
           RepId repId,
            long securePathId);

        /// <summary>
        /// The overload by id returns one SecuredPathInfo; the overload by path and tag returns a
        /// list.
        /// </summary>
        SecuredPathInfo GetSecuredPath(
           RepId repId,
            long securePathId);

        IList<SecuredPathInfo> GetSecuredPath(
            RepId repId,
            string path,
            string tag);

        /// <summary>
        /// This overload also takes a case flag and a path; the next one takes only the branch id.
        /// </summary>
        IList<SecuredPathInfo> GetRelatedSecuredPaths(
            RepId repId,
            long branchId,
            bool bIgnoreCase,
            string path);

        IList<SecuredPathInfo> GetRelatedSecuredPaths(
            RepId repId,
            long branchId);
    }
}
