/*
 * Applies a new working expansion rule to the xlink given at construction, acting as the
 * rules-updater callback for XlinkBranchExpander.
 */
using Codice.Client.Common.Xlinks;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Merge
{
    internal class XlinkRulesUpdater : XlinkBranchExpander.IExpansionRulesUpdater
    {
        internal XlinkRulesUpdater(Xlink xlink)
        {
            mXlink = xlink;
        }

        void XlinkBranchExpander.IExpansionRulesUpdater.UpdateExpansionRule(
            string xlinkCmPath,
            ExpansionRule newRule)
        {
            // If the rule is already present nothing changes. Otherwise the held xlink's
            // ExpansionRules is replaced with the list that SetWorkingExpansionRule returns.
            if (WorkingExpansionRuleSetter.ContainsExpansionRule(mXlink.ExpansionRules, newRule))
                return;

            mXlink.ExpansionRules = WorkingExpansionRuleSetter.SetWorkingExpansionRule(
                mXlink.ExpansionRules, newRule);
        }

        Xlink mXlink;
    }
}
