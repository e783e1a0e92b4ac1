/*
 * Builds the DiffXlinkChanged that records the merged outcome of a writable xlink conflict. The
 * expansion rules come from ExpansionRulesMergeResolver and are set on a clone of one xlink. With
 * a destination side, the destination xlink is cloned and the diff is marked Changed against it.
 * With neither destination nor base, the source xlink is cloned and marked Added. Otherwise the
 * source's base xlink is cloned and marked Changed against that base.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using static Codice.CM.Common.Merge.Difference;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Merge.MergeTo
{
    internal static class MergeToXlinkResultBuilder
    {
        internal static DiffXlinkChanged BuildResultXlinkDiff(
            RepositorySpec parentRepSpec,
            RepositorySpec xlinkRepSpec,
            string xlinkPath,
            BranchInfo parentBrInfo,
            WritableXlinkConflict conflict)
        {
            var resultExpansionRules = ExpansionRulesMergeResolver.MergeExpansionRulesFromWritableXlinkConflict(
                parentRepSpec,
                xlinkRepSpec,
                xlinkPath,
                conflict,
                parentBrInfo);

            if (conflict.Dst != null)
            {
                return new DiffXlinkChanged(
                    BuildXlinkResult(conflict.Dst.Xlink, resultExpansionRules),
                    conflict.Dst.ItemFSProtection,
                    conflict.Dst.Path,
                    conflict.Dst.ParentItemId,
                    DiffNodeStatus.Changed,
                    conflict.Dst.Xlink,
                    conflict.Dst.BaseItemFSProtection);
            }

            if (conflict.Src.BaseXlink == null)
            {
                return new DiffXlinkChanged(
                    BuildXlinkZeroResult(
                        conflict.Src.Xlink,
                        resultExpansionRules),
                    conflict.Src.ItemFSProtection,
                    conflict.Src.Path,
                    conflict.Src.ParentItemId,
                    DiffNodeStatus.Added);
            }

            return new DiffXlinkChanged(
                BuildXlinkResult(conflict.Src.BaseXlink, resultExpansionRules),
                conflict.Src.ItemFSProtection,
                conflict.Src.Path,
                conflict.Src.ParentItemId,
                DiffNodeStatus.Changed,
                conflict.Src.BaseXlink,
                conflict.Src.BaseItemFSProtection);
        }

        static Xlink BuildXlinkResult(
            Xlink parentXlink,
            System.Collections.Generic.IList<ExpansionRule> expansionRules)
        {
            // Only the clone's ExpansionRules are replaced; the xlink passed in is not assigned
            // to.
            Xlink resultXlink = parentXlink.CloneXlink();
            resultXlink.ExpansionRules = expansionRules;
            return resultXlink;
        }

        static Xlink BuildXlinkZeroResult(
            Xlink srcXlink,
            System.Collections.Generic.IList<ExpansionRule> expansionRules)
        {
            Xlink resultXlink = srcXlink.CloneXlink();
            resultXlink.ExpansionRules = expansionRules;
            // The added xlink keeps the source's data and the merged rules, but its changeset GUID
            // is replaced with this fixed value.
            resultXlink.ChangesetGuid = new Guid("0497ef04-4c81-4090-8458-649885400c84");
            return resultXlink;
        }
    }
}
