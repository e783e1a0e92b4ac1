/*
 * Answers attribute and code-review questions about a repository for merge rules, using an
 * attribute handler and an item handler injected at construction. Each query is wrapped so that a
 * failure is logged through LogException and becomes a negative answer (false or null) instead of
 * reaching the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server.MergeRules;
using Codice.LogWrapper;

namespace Codice.CM.Server.Merge
{
    public class MergeRuleOperations : IMergeRuleOperations
    {
        public MergeRuleOperations(
            IAttributeHandler attributeHandler,
            IItemHandler itemHandler)
        {
            mAttributeHandler = attributeHandler;
            mItemHandler = itemHandler;
        }

        /// <summary>
        /// Reports existence by whether a lookup by name returns a non-null info. A lookup that
        /// throws counts as not existing.
        /// </summary>
        bool IMergeRuleOperations.AttributeExists(
            string name, RepId repId)
        {
            try
            {
                return mAttributeHandler.GetAttributeInfoByName(
                    repId, name) != null;
            }
            catch (Exception e)
            {
                LogException(e, "Unable to find whether attribute '{0}' " +
                    "exists in repo with ID {1}", name, repId);
                return false;
            }
        }

        /// <summary>
        /// Returns null when the attribute isn't applied to the object or the lookup fails. Returns
        /// an empty string when it is applied but its stored value is null, so callers can tell
        /// absent from empty.
        /// </summary>
        string IMergeRuleOperations.GetAppliedAttributeValue(
            long objectId,
            string attributeName,
            RepId repId)
        {
            try
            {
                // Asks about a single object, and only the first realization returned is read.
                IList<AttributeRealizationInfo> applied =
                    mAttributeHandler.GetAttributeRealizationForObjects(
                        repId,
                        attributeName,
                        new List<long>() { objectId });

                if (applied == null || applied.Count == 0 || applied[0] == null)
                    return null;

                return applied[0].Value ?? string.Empty;
            }
            catch (Exception e)
            {
                LogException(e, "Unable to find the applied attribute '{0}' " +
                    "to object with ID {1} in repo with ID {2}",
                    attributeName, objectId, repId);
                return null;
            }
        }

        /// <summary>
        /// Returns true only if at least one review targets the branch and every such review has
        /// StatusId equal to REVIEW_STATUS_APPROVED_MAGIC_NUMBER. For example, two matching reviews
        /// and one with another status give false. No reviews, or a failing query, also give false.
        /// </summary>
        bool IMergeRuleOperations.HasResolvedCodeReview(
            long branchId,
            RepId repId)
        {
            try
            {
                // The field type marks this predicate as a comparison on the review's target id,
                // matched against the branch id.
                Predicate targetBranchPredicate = new Predicate(
                    "targetid", "=", branchId, null);
                targetBranchPredicate.FieldType =
                    EnumQueryAttributeType.ReviewTargetId;
                var query = new Query(){
                    ObjectName = "review", 
                    ObjectType = EnumQueryObjectType.Review, 
                    Conditions = targetBranchPredicate };
                IList reviews = (IList)mItemHandler.ExecuteSimpleQuery(repId, query);

                if (reviews == null || reviews.Count == 0)
                    return false;

                foreach (ReviewInfo reviewInfo in reviews)
                {
                    if (reviewInfo.StatusId != REVIEW_STATUS_APPROVED_MAGIC_NUMBER)
                        return false;
                }

                return true;
            }
            catch (Exception e)
            {
                LogException(e, "Unable to find whether branch with ID {0} has " +
                    "resolved code reviews in repo with ID {1}",
                    branchId, repId);
                return false;
            }
        }

        /// <summary>
        /// Writes the formatted context plus the exception message at error level. The stack trace
        /// is written only at debug level.
        /// </summary>
        static void LogException(Exception e, string messageFormat, params object[] args)
        {
            mLog.ErrorFormat("{0}: {1}", string.Format(messageFormat, args), e.Message);
            mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, e.StackTrace);
        }

        /// <summary>
        /// Compared against each review's StatusId in HasResolvedCodeReview.
        /// </summary>
        const int REVIEW_STATUS_APPROVED_MAGIC_NUMBER = 1;
        static readonly ILog mLog = LogManager.GetLogger("MergeConstraintOperations");

        readonly IAttributeHandler mAttributeHandler;
        readonly IItemHandler mItemHandler;
    }
}
