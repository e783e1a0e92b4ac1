/*
 * Turns a revision spec into a revision tree of a given changeset and checks read permission on
 * the resolved path. A spec names an item id or a path, and the id takes precedence when present.
 * The changeset for a spec is found from an explicit changeset number, else a branch's changeset,
 * else a label's changeset. When none of these applies, the result is -1.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using SecurityManager;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    public static class SecuredRevisionSpecResolver
    {
        public static RevisionTree Resolve(RepId repId, RevSpec spec, ChangesetInfo cset)
        {
            // A spec carrying both an item id and a path is resolved by id.
            if (IsItemIdSpec(spec))
            {
                return GetRevisionTreeFromItemId(repId, cset, spec.itemId);
            }
            else
            {
                return GetRevisionTreeFromPath(repId, cset, spec.cmPath);
            }
        }

        internal static ChangesetInfo GetChangesetFromRevSpec(RepId repId, RevSpec spec)
        {
            long csetid = GetChangesetNumberFromRevSpec(repId, spec);

            return DataQueryFactory.Get().FindChangesetByNumber(repId, csetid);
        }

        internal static long GetChangesetNumberFromRevSpec(RepId repId, RevSpec spec)
        {
            // Example: a spec with changesetNumber 12 and brName main returns 12 without asking
            // the branch handler.
            if (spec.changesetNumber != -1)
            {
                return spec.changesetNumber;
            }

            if (spec.brName != null && spec.brName != string.Empty)
            {
                IBranchHandler branchHandler = (IBranchHandler)
                        ServiceGarage.Get().FindService("BranchHandler");

                BranchInfo binfo = branchHandler.GetBranchInfoByName(repId,
                        spec.brName);

                if (binfo != null)
                {
                    return binfo.Changeset;
                }
                else
                {
                    // An unknown branch gives -1 even when a label is also set; the label is not
                    // tried.
                    return -1;
                }
            }

            if (spec.lbName != null && spec.lbName != string.Empty)
            {
                IMarkerHandler markerHandler = (IMarkerHandler)ServiceGarage.Get().FindService("MarkerHandler");

                MarkerInfo minfo = markerHandler.GetMarkerInfoByName(repId, spec.lbName);

                if (minfo != null)
                {
                    return minfo.Changeset;
                }
                else
                {
                    return -1;
                }
            }
            // Reached when the spec has no changeset number, branch name or label name.
            return -1;
        }

        internal static bool IsValidSpec(RevSpec spec)
        {
            // Valid with an item id or a non-empty path; the changeset fields play no part.
            return IsItemIdSpec(spec) || !string.IsNullOrEmpty(spec.cmPath);
        }

        internal static bool IsItemIdSpec(RevSpec spec)
        {
            // -1 marks a spec with no item id.
            return spec.itemId != -1;
        }

        static RevisionTree GetRevisionTreeFromPath(RepId repId, ChangesetInfo csetInfo, string path)
        {
            // The ignore-case marker is stripped before the permission check and the tree query,
            // and the flag is passed to both.
            bool bIgnoreCase = IgnoreCaseRevSpecPath.IsIgnoreCasePath(path);

            if (bIgnoreCase)
                path = IgnoreCaseRevSpecPath.CleanIgnoreCasePath(path);

            // Permission is checked against the changeset's branch and owner before any tree is
            // read.
            SecurityFactory.GetCheckPermission().CheckPathReadPermission(
                repId, csetInfo.BranchId, bIgnoreCase, path, csetInfo.Owner);

            RevisionTree result = new RevisionTree();
            result.Tree = DataQueryFactory.Get().GetChangesetTree(repId, csetInfo.ChangesetId, bIgnoreCase, path);

            // Path holds the cleaned path, without the ignore-case marker.
            result.Path = path;

            // Null when the path has no tree in that changeset.
            if (result.Tree == null)
                return null;

            return result;
        }

        static RevisionTree GetRevisionTreeFromItemId(RepId repId, ChangesetInfo csetInfo, long itemId)
        {
            // Need to go all the way to root to get the correct path to the item.
            TreeNode rootTree = DataQueryFactory.Get().GetChangesetTree(repId, csetInfo.ChangesetId, false, "/");
            RevisionTree result = RevisionTreeFinder.Find(rootTree, itemId);

            if (result == null)
                return null;

            // The check waits until the item's path is known; an item id not found in the tree
            // returns null with no check.
            SecurityFactory.GetCheckPermission().CheckPathReadPermission(
                repId, csetInfo.BranchId, false, result.Path, csetInfo.Owner);

            return result;
        }
    }
}
