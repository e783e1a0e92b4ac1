/*
 * Builds a readable description of the xlink found at a path within a changeset, as a UTF-8 stream
 * or a temporary UTF-8 file. The path is split into its parent directory and item name, the
 * parent's tree is loaded under the caller's SEID, and the named child must be an xlink node.
 * Xlinks on a relative server get their changeset ID refreshed from the target repository, and any
 * branch expansion rules are appended as text lines with branch names resolved by
 * XlinkObjectSolver. Any missing step along the path gives null, which both entry points turn into
 * a null result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;

using Codice.Client.Common.Threading;

using WebAdmin.WebApi.Controllers.Config;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal class XlinkQuery : IXlinkQuery
    {
        Stream IXlinkQuery.GetXlinkData(
            RepId repId, int csetId, string path, SEID seid)
        {
            string data = GetData(repId, csetId, path, seid);

            // Empty or null data gives a null stream rather than an empty one.
            return string.IsNullOrEmpty(data) ? null : new MemoryStream(Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// Returns a temp file path the caller must delete, or null when there is no xlink data.
        /// </summary>
        internal static string GetDataFile(
            RepId repId, long csetId, string path, SEID seid)
        {
            string data = GetData(repId, csetId, path, seid);

            if (string.IsNullOrEmpty(data))
                return null;

            string temporaryFilePath = Path.GetTempFileName();

            File.WriteAllText(temporaryFilePath, data, Encoding.UTF8);

            return temporaryFilePath;
        }

        private static string GetData(
            RepId repId, long csetId, string path, SEID seid)
        {
            string parentPath = GetParentPath(path);

            TreeNode tree = AuthenticatedCall.Run(seid,
                () => GetItemHandler().GetChangesetTree(repId,
                                                        csetId,
                                                        parentPath,
                                                        TreeOptions.None).Data);

            if (tree == null || !tree.HasChildren)
                return null;

            TreeNode child = tree.GetChildByName(GetItemName(path));

            if (child == null)
                return null;

            if (!XlinkTreeNode.IsXlinkNode(child))
                return null;

            ClientXlink xlink = ClientXlink.Clone(XlinkTreeNode.GetXlink(child));

            // Xlinks not on a relative server return their spec without any changeset or rule
            // resolution.
            if (!xlink.RelativeServer)
                return xlink.GetClientSpec();

            RepositoryInfo repoInfo = AuthenticatedCall.Run(
                seid, () => GetRepositoryHandler().GetRepositoryInfo(
                                                        xlink.RepSpec.Name));

            // If the linked repository cannot be found by name, the spec is returned with the
            // xlink's stored changeset ID.
            if (repoInfo == null)
                return xlink.GetClientSpec();

            // The changeset is resolved in the linked repository by GUID, so the spec shows the ID
            // that GUID has there.
            xlink.ChangesetId = GetXlinkedChangesetId(repoInfo.Id, xlink, seid);

            if (xlink.ExpansionRules.Count == 0)
                return xlink.GetClientSpec();

            return xlink.GetClientSpec() + Environment.NewLine +
                GetReadableExpansionRules(repId, repoInfo.Id, seid, xlink);
        }

        private static long GetXlinkedChangesetId(
            RepId repId, ClientXlink xlink, SEID seid)
        {
            ChangesetInfo changeset = AuthenticatedCall.Run(
                seid, () => GetItemHandler().GetChangesetInfo(repId, xlink.ChangesetGuid));

            if (changeset != null)
                return changeset.ChangesetId;

            // Keeps the xlink's stored ID when the GUID is not found in the target repository.
            return xlink.ChangesetId;
        }

        /// <summary>
        /// Examples: "/a/b" gives "/a", "/a" gives "" because the only slash is at index 0, "a"
        /// gives "", and "/" stays "/".
        /// </summary>
        private static string GetParentPath(string path)
        {
            if (path == "/")
                return path;

            int index = path.LastIndexOf("/");
            if (index == -1)
                return string.Empty;

            return path.Remove(index);
        }

        /// <summary>
        /// Examples: "/a/b" gives "b", "a" gives "a", and any path ending in "/" gives "", which
        /// will not match a child name.
        /// </summary>
        private static string GetItemName(string path)
        {
            if (path.EndsWith("/"))
                return string.Empty;

            int index = path.LastIndexOf("/");
            if (index == -1)
                return path;

            return path.Substring(index + 1);
        }

        private static string GetReadableExpansionRules(
            RepId parentRepId, RepId targetRepId, SEID seid, ClientXlink clientXlink)
        {
            // SolveBranches covers every rule's source and target GUID, so the indexer lookups
            // below find a key for each rule.
            Dictionary<Guid, string> branches = XlinkObjectSolver.SolveBranches(seid,
                            parentRepId,
                            targetRepId,
                            GetBranchHandler(),
                            clientXlink);

            RepositorySpec parentRepositorySpec = AuthenticatedCall.Run(
                seid, () => GetRepositoryHandler().GetRepositoryInfo(
                                                        parentRepId)).GetRepSpec();

            StringBuilder result = new StringBuilder("Branch expansion rules:\n");

            foreach (ExpansionRule rule in clientXlink.ExpansionRules)
            {
                // Placeholders 0 and 2 are the source branch and parent repository spec; 1 and 3
                // are the target branch and the xlink's repository spec. User-defined rules get a
                // suffix. Lines end in "\n" while the header is joined to the spec with
                // Environment.NewLine.
                result.AppendFormat("br:{0}@{2} -> br:{1}@{3}{4}\n",
                                branches[rule.Branch],
                                branches[rule.TargetBranch],
                                parentRepositorySpec,
                                clientXlink.RepSpec,
                                rule.bIsUserDefined ? USER_DEFINED : string.Empty);
            }

            return result.ToString();
        }

        static IItemHandler GetItemHandler()
        {
            return (IItemHandler)ServiceGarage.Get().FindExternalService(
                                        "ItemHandler");
        }

        static IRepositoryHandler GetRepositoryHandler()
        {
            return (IRepositoryHandler)ServiceGarage.Get().FindExternalService(
                                        "RepositoryHandler");
        }

        static IBranchHandler GetBranchHandler()
        {
            return (IBranchHandler)ServiceGarage.Get().FindExternalService(
                                        "BranchHandler");
        }

        const string USER_DEFINED = " [user-defined]";
    }
}
