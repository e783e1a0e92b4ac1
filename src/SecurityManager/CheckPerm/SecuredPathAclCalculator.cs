/*
 * Fetches the ACL of each secured path and folds them into one ACL. The first is cloned, so the
 * retriever's ACL is left untouched, and each later one is merged into that clone with MergePath.
 * An empty or null path list gives a null ACL.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

using Codice.CM.Server;
using Codice.CM.Common;
using Codice.CM.Common.Replication;

namespace SecurityManager.CheckPerm
{
    public static class SecuredPathAclCalculator
    {
        public static Acl GetAclForSecuredPaths(
            IList<SecuredPathInfo> securedPaths,
            CheckPermission.IAclRetriever aclRetriever)
        {
            IList<Acl> securedPathAcls = GetSecuredPathAcls(securedPaths, aclRetriever);
            return CombineSecuredPathAcls(securedPathAcls);

        }

        internal static Acl CombineSecuredPathAcls(IList<Acl> acls)
        {
            // Only the first ACL becomes the base. BranchSecuredPathsPermissionsProvider relies on
            // this by passing the branch ACL last.
            Acl resultAcl = null;
            foreach (Acl acl in acls)
            {
                if (resultAcl == null)
                    resultAcl = acl.Clone() as Acl;
                else
                    resultAcl.MergePath(acl);
            }

            return resultAcl;
        }

        internal static Acl GetSecuredPathAcl(
            SecuredPathInfo info,
            CheckPermission.IAclRetriever aclRetriever)
        {
            return aclRetriever.GetAcl(SotFromObjInfo.Get(info));
        }

        static List<Acl> GetSecuredPathAcls(
            IList<SecuredPathInfo> securedPaths,
            CheckPermission.IAclRetriever aclRetriever)
        {
            List<Acl> result = new List<Acl>();
            // Null and empty inputs both give an empty list, which CombineSecuredPathAcls turns
            // into null.
            if (securedPaths == null || securedPaths.Count == 0)
                return result;

            foreach (SecuredPathInfo securedPath in securedPaths)
                result.Add(GetSecuredPathAcl(securedPath, aclRetriever));

            return result;
        }
    }
}
