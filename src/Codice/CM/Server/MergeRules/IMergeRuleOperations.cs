/*
 * Answers merge-rule queries: whether an attribute exists, an object's applied attribute value,
 * and whether a branch has a resolved code review.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.MergeRules
{
    public interface IMergeRuleOperations
    {
        bool AttributeExists(string name, RepId repid);

        string GetAppliedAttributeValue(long objectId, string attributeName, RepId repid);

        bool HasResolvedCodeReview(long branchId, RepId repId);
    }
}
