/*
 * Joins row conditions with And/Or operators into one condition, evaluated left to right with no
 * operator precedence.
 */
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class ConditionGroup<T> : IFindCondition<T> where T : struct
    {
        internal ConditionGroup(
            List<IFindCondition<T>> conditions, List<FindConditionOperators> operators)
        {
            mConditions = conditions;
            mOperators = operators;
        }

        /// <summary>
        /// Needs at least one condition and one operator per later condition; A Or B And C gives (A
        /// Or B) And C, and condition i is not called when And already holds false or Or already
        /// holds true.
        /// </summary>
        bool IFindCondition<T>.Matches(ref T current)
        {
            bool bResult = mConditions[0].Matches(ref current);

            if (mConditions.Count == 1)
                return bResult;

            for (int i = 1; i < mConditions.Count; i++)
            {
                if (mOperators[i - 1] == FindConditionOperators.And)
                    bResult = bResult && mConditions[i].Matches(ref current);
                else
                    bResult = bResult || mConditions[i].Matches(ref current);
            }

            return bResult;
        }

        readonly List<IFindCondition<T>> mConditions;
        readonly List<FindConditionOperators> mOperators;
    }
}
