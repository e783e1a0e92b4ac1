/*
 * Removes, in place, the branches, changesets and labels that the calling user may not view from
 * the lists built for the branch explorer. Each object's security id and ACL id come from the
 * SecurityCheckData passed in, and the view check goes through the security factory's permission
 * checker. Branches are filtered first, and the ids of the removed branches are collected;
 * changesets on those branches are then dropped, so a hidden branch takes its changesets with it.
 * Labels are filtered only by their own permission.
 */
using Codice.CM.Common;
using static Codice.CM.Common.BranchExplorerData;
using static Codice.CM.Data.ServerBranchExplorerData;

using System.Collections.Generic;

namespace Codice.CM.Server
{
    internal static class BranchExplorerSecurityCheck
    {
        internal static void CleanBranchesAndChangesets(
            RepId repId,
            SecurityCheckData securityCheckData,
            List<Codice.CM.Common.BranchExplorerData.Branch> branches,
            List<Changeset> changesets)
        {
            // Holds the ids of removed branches for the changeset pass. For example, if branch 7
            // of ids 5 and 7 is denied, every changeset whose BrId is 7 is later dropped.
            List<long> brIdsNoPerms = new List<long>();

            // Walks backwards so that RemoveAt only shifts elements that were already visited.
            for (int i = branches.Count - 1; i >= 0; i--)
            {
                Codice.CM.Common.BranchExplorerData.Branch branch = branches[i];

                long brId = branch.BrId;
                ObjectSecurityCheckData objSecCheckData = securityCheckData.GetObjectSecurityCheckData(brId);

                if (!SecurityManager.SecurityFactory.GetCheckPermission().
                    CheckRepObjectPermission(repId, brId, objSecCheckData.Seid, objSecCheckData.AclId, Permissions.view))
                {
                    brIdsNoPerms.Add(brId);
                    branches.RemoveAt(i);
                }
            }

            CleanChangesetsWithoutBranchPermission(changesets, brIdsNoPerms);
        }

        internal static void CleanLabels(
            RepId repId,
            SecurityCheckData securityCheckData,
            List<Codice.CM.Common.BranchExplorerData.Label> labels)
        {
            for (int i = labels.Count - 1; i >= 0; i--)
            {
                Codice.CM.Common.BranchExplorerData.Label label = labels[i];

                long labelId = label.LabelId;
                ObjectSecurityCheckData objSecCheckData = securityCheckData.GetObjectSecurityCheckData(labelId);

                if (!SecurityManager.SecurityFactory.GetCheckPermission().
                    CheckRepObjectPermission(repId, labelId, objSecCheckData.Seid, objSecCheckData.AclId, Permissions.view))
                {
                    labels.RemoveAt(i);
                }
            }
        }

        static void CleanChangesetsWithoutBranchPermission(
            List<Changeset> changesets,
            List<long> brIdsNoPerms)
        {
            // Used as a set, so each changeset lookup takes constant time instead of a list scan.
            Dictionary<long, object> brIdsNoPermsSet = new Dictionary<long, object>();

            foreach (var brIdNoPerms in brIdsNoPerms)
            {
                brIdsNoPermsSet.Add(brIdNoPerms, null);
            }

            for (int i = changesets.Count - 1; i >= 0; i--)
            {
                Changeset changeset = changesets[i];

                long brId = changeset.BrId;

                if (brIdsNoPermsSet.ContainsKey(brId))
                    changesets.RemoveAt(i);
            }
        }
    }
}
