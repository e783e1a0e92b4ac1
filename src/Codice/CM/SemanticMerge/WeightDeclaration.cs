namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Holds per-part weights for a declaration. The total is fixed at construction as the sum of
    /// all twelve.
    /// </summary>
    internal class WeightDeclaration
    {
        internal WeightDeclaration(
            double variablesWeight,
            double aliasWeight,
            double typeWeight,
            double returnTypeWeight,
            double modifiersWeight,
            double inheritanceWeight,
            double initialializerWeight,
            double atributesWeight,
            double leadingCommentsWeight,
            double trealingCommetnsWeight,
            double bodyWeight,
            double parameterWeight)
        {
            mVariablesWeight = variablesWeight;
            mAliasWeight = aliasWeight;
            mTypeWeight = typeWeight;
            mReturnTypeWeight = returnTypeWeight;
            mModifiersWeight = modifiersWeight;
            mInheritanceWeight = inheritanceWeight;
            mInitialializerWeight = initialializerWeight;
            mAtributesWeight = atributesWeight;
            mLeadingCommentsWeight = leadingCommentsWeight;
            mTrealingCommetnsWeight = trealingCommetnsWeight;
            mBodyWeight = bodyWeight;
            mParameterWeight = parameterWeight;
            
            // The total is computed once, so every weight must be set through this constructor.
            // Example: body 5 and parameters 2, with the rest 0, gives 7.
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
