/*
 * Holds the weights of the twelve parts of a declaration and their sum. The parts are variables,
 * alias, type, return type, modifiers, inheritance, initializer, attributes, leading comments,
 * trailing comments, body and parameters. All values are set in the constructor and exposed only
 * through getters.
 */
namespace Codice.CM.SemanticMerge
{
    internal class WeightDeclaration
    {
        /// <summary>
        /// Arguments map by position to fields whose names differ from them. For example,
        /// optionalTypeOrAliasTotalWeight goes to mAliasWeight and optionalTypeTotalWeight goes to
        /// mTypeWeight.
        /// </summary>
        internal WeightDeclaration(
            double variablesTotalWeight,
            double optionalTypeOrAliasTotalWeight,
            double optionalTypeTotalWeight,
            double optionalReturnTypeTotalWeight,
            double modifiersTotalWeight,
            double inheritanceTotalWeight,
            double initializerTotalWeight,
            double attributesTotalWeight,
            double leadingCommentsTotalWeight,
            double trailingCommentsTotalWeight,
            double bodyTotalWeight,
            double parametersTotalWeight)
        {
            mVariablesWeight = variablesTotalWeight;
            mAliasWeight = optionalTypeOrAliasTotalWeight;
            mTypeWeight = optionalTypeTotalWeight;
            mReturnTypeWeight = optionalReturnTypeTotalWeight;
            mModifiersWeight = modifiersTotalWeight;
            mInheritanceWeight = inheritanceTotalWeight;
            mInitialializerWeight = initializerTotalWeight;
            mAtributesWeight = attributesTotalWeight;
            mLeadingCommentsWeight = leadingCommentsTotalWeight;
            mTrealingCommetnsWeight = trailingCommentsTotalWeight;
            mBodyWeight = bodyTotalWeight;
            mParameterWeight = parametersTotalWeight;
            
            // The total is summed once here. Only the constructor assigns the parts, so the total
            // stays in step with them. Example: body 10, parameters 2 and every other part 0 give
            // 12.
            mTotalWeight =
                mVariablesWeight +
                mAliasWeight +
                mTypeWeight +
                mReturnTypeWeight +
                mModifiersWeight +
                mInheritanceWeight +
                mInitialializerWeight +
                mAtributesWeight +
                mLeadingCommentsWeight +
                mTrealingCommetnsWeight +
                mBodyWeight +
                mParameterWeight;
        }

        /// <summary>
        /// Each getter returns the weight passed to the constructor for that part.
        /// </summary>
        internal double VariablesWeight { get { return mVariablesWeight; } }
        internal double AliasWeight { get { return mAliasWeight; } }
        internal double TypeWeight { get { return mTypeWeight; } }
        internal double ReturnTypeWeight { get { return mReturnTypeWeight; } }
        internal double ModifiersWeight { get { return mModifiersWeight; } }
        internal double InheritanceWeight { get { return mInheritanceWeight; } }
        internal double InitialializerWeight { get { return mInitialializerWeight; } }
        internal double AtributesWeight { get { return mAtributesWeight; } }
        internal double LeadingCommentsWeight { get { return mLeadingCommentsWeight; } }
        internal double TrealingCommetnsWeight { get { return mTrealingCommetnsWeight; } }
        internal double BodyWeight { get { return mBodyWeight; } }
        internal double ParameterWeight { get { return mParameterWeight; } }
        /// <summary>
        /// Sum of all twelve part weights, fixed at construction.
        /// </summary>
        internal double TotalWeight { get { return mTotalWeight; } }

        double mVariablesWeight;
        double mAliasWeight;
        double mTypeWeight;
        double mReturnTypeWeight;
        double mModifiersWeight;
        double mInheritanceWeight;
        double mInitialializerWeight;
        double mAtributesWeight;
        double mLeadingCommentsWeight;
        double mTrealingCommetnsWeight;
        double mBodyWeight;
        double mParameterWeight;
        double mTotalWeight;
    }
}
