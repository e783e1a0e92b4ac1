/*
 * Assigns weights to the parts of a declaration (attributes, comments, modifiers, type, body,
 * parameters and so on) from two versions of it, a base one and another. Each internal
 * Get…TotalWeight method covers one kind of declaration and builds a WeightDeclaration. Parts that
 * kind lacks get zero, some parts always get a fixed constant, and the rest come from shared
 * private helpers. Most helpers only check whether a part is present on either side, not whether
 * it changed. Bodies and parameters are sized into small, medium and big buckets. The only state
 * is the injected measurer, which is read only when sizing non-empty bodies.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class WeightDeclarationCalculator
    {
        /// <summary>
        /// Per-part weights: variables weigh the most among the non-body parts, and bodies can
        /// outweigh everything else combined.
        /// </summary>
        const double VARIABLES_WEIGHT = 40;
        const double ALIAS_WEIGHT = 20;
        const double TYPE_WEIGHT = 20;
        const double RETURN_TYPE_WEIGHT = 20;
        const double MODIFIERS_WEIGHT = 10;
        const double INHERITANCE_WEIGHT = 10;
        const double INITIALIZER_WEIGHT = 10;
        const double ATTRIBUTES_WEIGHT = 10;
        /// <summary>
        /// Leading and trailing comments are tied to the attribute weight, so all three stay equal
        /// at 10.
        /// </summary>
        const double LEADING_COMMENTS_WEIGHT = ATTRIBUTES_WEIGHT;
        const double TREALING_COMMENTS_WEIGHT = ATTRIBUTES_WEIGHT;
        /// <summary>
        /// Body buckets: the two thresholds below are compared with a strict greater-than, so 50
        /// elements is still medium and 51 is big.
        /// </summary>
        const double SMALL_BODY_WEIGHT = 50;
        const double MEDIUM_BODY_WEIGHT = 100;
        const double BIG_BODY_WEIGHT = 200;
        const int MIN_BODY_SIZE_FOR_BIG = 50;
        const int MIN_BODY_SIZE_FOR_MEDIUM = 20;
        /// <summary>
        /// Parameter buckets are multiples of one parameter: 10, 20 and 30.
        /// </summary>
        const double ONE_PARAMETER_WEIGHT = 10;
        const double FEW_PARAMETERS_WEIGHT = ONE_PARAMETER_WEIGHT * 2;
        const double SEVERAL_PARAMETERS_WEIGHT = ONE_PARAMETER_WEIGHT * 3;
        const int MIN_PARAMETERS_COUNT_FOR_SEVERAL = 5;

        internal WeightDeclarationCalculator(
            WeightDeclarationModificationMeasurer declarationModificationMeasurer)
        {
            // Kept only for GetBodyTotalWeight, which asks it for a comparable form of each body.
            mDeclarationModificationMeasurer = declarationModificationMeasurer;
        }

        /// <summary>
        /// Only attributes and comments can give weight here; every other slot is zero.
        /// </summary>
        internal WeightDeclaration GetUsingTotalWeight(
            UsingDeclaration baseDeclaration, 
            UsingDeclaration declaration)
        {
            return new WeightDeclaration(
                variablesTotalWeight: 0,
                optionalTypeTotalWeight: 0,
                optionalTypeOrAliasTotalWeight: 0,
                optionalReturnTypeTotalWeight: 0,
                modifiersTotalWeight: 0,
                inheritanceTotalWeight: 0,
                initializerTotalWeight: 0,
                attributesTotalWeight: GetAttributesTotalWeight(
                    baseDeclaration, 
                    declaration),
                leadingCommentsTotalWeight: GetLeadingCommentsTotalWeight(
                    baseDeclaration, 
                    declaration),
                trailingCommentsTotalWeight: GetTrealingCommentsTotalWeight(
                    baseDeclaration, 
                    declaration),
                bodyTotalWeight: 0,
                parametersTotalWeight: 0);
        }

        /// <summary>
        /// The type slot always gets TYPE_WEIGHT (20), whatever the two versions hold. Modifiers,
        /// inheritance, attributes and comments count only when present on either side.
        /// </summary>
        internal WeightDeclaration GetTypeTotalWeight(
            TypeDeclaration baseDeclaration, 
            TypeDeclaration declaration)
        {
            return new WeightDeclaration(
                variablesTotalWeight: 0,
                optionalTypeTotalWeight: TYPE_WEIGHT,
                optionalTypeOrAliasTotalWeight: 0,
                optionalReturnTypeTotalWeight: 0,
                modifiersTotalWeight: GetModifiersTotalWeight(
                    baseDeclaration, 
                    declaration),
                inheritanceTotalWeight: GetInheritanceTotalWeight(
                    baseDeclaration, 
                    declaration),
                initializerTotalWeight: 0,
                attributesTotalWeight: GetAttributesTotalWeight(
                    baseDeclaration, 
                    declaration),
                leadingCommentsTotalWeight: GetLeadingCommentsTotalWeight(
                    baseDeclaration, 
                    declaration),
                trailingCommentsTotalWeight: GetTrealingCommentsTotalWeight(
                    baseDeclaration, 
                    declaration),
                bodyTotalWeight: 0,
                parametersTotalWeight: 0);
        }

        /// <summary>
        /// The enum's optional type string is weighed through GetOptionalTypeTotalWeight and placed
        /// in the type-or-alias slot. The body is sized by element count, so large enums weigh
        /// more.
        /// </summary>
        internal WeightDeclaration GetEnumTotalWeight(
            EnumDeclaration baseDeclaration, 
            EnumDeclaration declaration) 
        {
            return new WeightDeclaration(
                variablesTotalWeight: 0,
                optionalTypeTotalWeight: 0,
                optionalTypeOrAliasTotalWeight: GetOptionalTypeTotalWeight(
                    baseDeclaration, 
                    declaration),
                optionalReturnTypeTotalWeight: 0,
                modifiersTotalWeight: GetModifiersTotalWeight(
                    baseDeclaration, 
                    declaration),
                inheritanceTotalWeight: 0,
                initializerTotalWeight: 0,
                attributesTotalWeight: GetAttributesTotalWeight(
                    baseDeclaration, 
                    declaration),
                leadingCommentsTotalWeight: GetLeadingCommentsTotalWeight(
                    baseDeclaration, 
                    declaration),
                trailingCommentsTotalWeight: GetTrealingCommentsTotalWeight(
                    baseDeclaration, 
                    declaration),
                bodyTotalWeight: GetBodyTotalWeight<EnumDeclaration>(
                    baseDeclaration, 
                    declaration),
                parametersTotalWeight: 0);
        }

        /// <summary>
        /// The type-or-alias slot is fixed at TYPE_WEIGHT. The body (accessor text) is sized like a
        /// method body.
        /// </summary>
        internal WeightDeclaration GetPropertyTotalWeight(
            PropertyDeclaration baseDeclaration, 
            PropertyDeclaration declaration) 
        {
            return new WeightDeclaration(
                variablesTotalWeight: 0,
                optionalTypeTotalWeight: 0,
                optionalTypeOrAliasTotalWeight: TYPE_WEIGHT,
                optionalReturnTypeTotalWeight: 0,
                modifiersTotalWeight: GetModifiersTotalWeight(
                    baseDeclaration, 
                    declaration),
                inheritanceTotalWeight: 0,
                initializerTotalWeight: 0,
                attributesTotalWeight: GetAttributesTotalWeight(
                    baseDeclaration, 
                    declaration),
                leadingCommentsTotalWeight: GetLeadingCommentsTotalWeight(
                    baseDeclaration, 
                    declaration),
                trailingCommentsTotalWeight: GetTrealingCommentsTotalWeight(
                    baseDeclaration, 
                    declaration),
                bodyTotalWeight: GetBodyTotalWeight<PropertyDeclaration>(
                    baseDeclaration, 
                    declaration),
                parametersTotalWeight: 0);
        }

        /// <summary>
        /// Only comment slots carry weight for options; with no comments on either side, every slot
        /// is zero.
        /// </summary>
        internal WeightDeclaration GetOptionTotalWeight(
            OptionDeclaration baseDeclaration,
            OptionDeclaration declaration)
        {
            return new WeightDeclaration(
                variablesTotalWeight: 0,
                optionalTypeTotalWeight: 0,
                optionalTypeOrAliasTotalWeight: 0,
                optionalReturnTypeTotalWeight: 0,
                modifiersTotalWeight: 0,
                inheritanceTotalWeight: 0,
                initializerTotalWeight: 0,
                attributesTotalWeight: 0,
                leadingCommentsTotalWeight: GetTrealingCommentsTotalWeight(
                    baseDeclaration, 
                    declaration),
                trailingCommentsTotalWeight: GetLeadingCommentsTotalWeight(
                    baseDeclaration, 
                    declaration),
                bodyTotalWeight: 0,
                parametersTotalWeight: 0);
        }

        /// <summary>
        /// Attributes and comments are the only parts counted for namespaces; body is zero
        /// regardless of content.
        /// </summary>
        internal WeightDeclaration GetNamespaceTotalWeight(
            NamespaceDeclaration baseDeclaration, 
            NamespaceDeclaration declaration) 
        {
            return new WeightDeclaration(
                variablesTotalWeight: 0,
                optionalTypeTotalWeight: 0,
                optionalTypeOrAliasTotalWeight: 0,
                optionalReturnTypeTotalWeight: 0,
                modifiersTotalWeight: 0,
                inheritanceTotalWeight: 0,
                initializerTotalWeight: 0,
                attributesTotalWeight: GetAttributesTotalWeight(
                    baseDeclaration, 
                    declaration),
                leadingCommentsTotalWeight: GetTrealingCommentsTotalWeight(
                    baseDeclaration, 
                    declaration),
                trailingCommentsTotalWeight: GetLeadingCommentsTotalWeight(
                    baseDeclaration, 
                    declaration),
                bodyTotalWeight: 0,
                parametersTotalWeight: 0);
        }

        /// <summary>
        /// This kind fills the most slots. Type and return type are fixed at 20 each. The
        /// initializer counts only if either version has a non-empty string. The body and
        /// parameters are sized by bucket.
        /// </summary>
        internal WeightDeclaration GetMethodTotalWeight(
            MethodDeclaration baseDeclaration, 
            MethodDeclaration declaration) 
        {
            return new WeightDeclaration(
                variablesTotalWeight: 0,
                optionalTypeTotalWeight: TYPE_WEIGHT,
                optionalTypeOrAliasTotalWeight: 0,
                optionalReturnTypeTotalWeight: RETURN_TYPE_WEIGHT,
                modifiersTotalWeight: GetModifiersTotalWeight(
                    baseDeclaration, 
                    declaration),
                inheritanceTotalWeight: 0,
                initializerTotalWeight: GetInitializerTotalWeight(
                    baseDeclaration, 
                    declaration),
                attributesTotalWeight: GetAttributesTotalWeight(
                    baseDeclaration, 
                    declaration),
                leadingCommentsTotalWeight: GetTrealingCommentsTotalWeight(
                    baseDeclaration, 
                    declaration),
                trailingCommentsTotalWeight: GetLeadingCommentsTotalWeight(
                    baseDeclaration, 
                    declaration),
                bodyTotalWeight: GetBodyTotalWeight<MethodDeclaration>(
                    baseDeclaration, 
                    declaration),
                parametersTotalWeight: GetParametersTotalWeight(
                    baseDeclaration, 
                    declaration));
        }

        /// <summary>
        /// Variables (40), the fixed type (20) and the fixed alias (20) are all set, so even a
        /// field with no attributes or modifiers carries at least 40 plus the variables weight when
        /// it has variables.
        /// </summary>
        internal WeightDeclaration GetFieldTotalWeight(
            FieldDeclaration baseDeclaration, 
            FieldDeclaration declaration) 
        {
            return new WeightDeclaration(
                variablesTotalWeight: GetVariablesTotalWeight(
                    baseDeclaration,
                    declaration),
                optionalTypeTotalWeight: TYPE_WEIGHT,
                optionalTypeOrAliasTotalWeight: ALIAS_WEIGHT,
                optionalReturnTypeTotalWeight: 0,
                modifiersTotalWeight: GetModifiersTotalWeight(
                    baseDeclaration, 
                    declaration),
                inheritanceTotalWeight: 0,
                initializerTotalWeight: 0,
                attributesTotalWeight: GetAttributesTotalWeight(
                    baseDeclaration, 
                    declaration),
                leadingCommentsTotalWeight: GetTrealingCommentsTotalWeight(
                    baseDeclaration, 
                    declaration),
                trailingCommentsTotalWeight: GetLeadingCommentsTotalWeight(
                    baseDeclaration, 
                    declaration),
                bodyTotalWeight: 0,
                parametersTotalWeight: 0);
        }

        /// <summary>
        /// Like a method without type, initializer or body: fixed return type plus modifiers,
        /// attributes, comments and parameter bucket.
        /// </summary>
        internal WeightDeclaration GetDeletegateTotalWeight(
            DelegateDeclaration baseDeclaration,
            DelegateDeclaration declaration)
        {
            return new WeightDeclaration(
                variablesTotalWeight: 0,
                optionalTypeTotalWeight: 0,
                optionalTypeOrAliasTotalWeight: 0,
                optionalReturnTypeTotalWeight: RETURN_TYPE_WEIGHT,
                modifiersTotalWeight: GetModifiersTotalWeight(
                    baseDeclaration,
                    declaration),
                inheritanceTotalWeight: 0,
                initializerTotalWeight: 0,
                attributesTotalWeight: GetAttributesTotalWeight(
                    baseDeclaration,
                    declaration),
                leadingCommentsTotalWeight: GetTrealingCommentsTotalWeight(
                    baseDeclaration,
                    declaration),
                trailingCommentsTotalWeight: GetLeadingCommentsTotalWeight(
                    baseDeclaration,
                    declaration),
                bodyTotalWeight: 0,
                parametersTotalWeight: GetParametersTotalWeight(
                    baseDeclaration, 
                    declaration));
        }

        /// <summary>
        /// Gives 40 if either version has at least one variable, otherwise 0; the number of
        /// variables does not matter.
        /// </summary>
        private double GetVariablesTotalWeight(
            FieldDeclaration baseDeclaration, 
            FieldDeclaration declaration)
        {
            return GetListTotalWeight(
                baseDeclaration.Variables, 
                declaration.Variables,
                VARIABLES_WEIGHT);
        }

        /// <summary>
        /// Shared by every kind that implements IModifiable; same presence rule as the other list
        /// parts.
        /// </summary>
        private double GetModifiersTotalWeight(IModifiable baseDeclaration, IModifiable declaration)
        {
            return GetListTotalWeight(
                baseDeclaration.Modifiers, 
                declaration.Modifiers,
                MODIFIERS_WEIGHT);
        }

        /// <summary>
        /// Base types or interfaces count 10 when either side lists any.
        /// </summary>
        private double GetInheritanceTotalWeight(
            TypeDeclaration baseDeclaration, 
            TypeDeclaration declaration)
        {
            return GetListTotalWeight(
                baseDeclaration.Inheritance, 
                declaration.Inheritance,
                INHERITANCE_WEIGHT);
        }

        /// <summary>
        /// Weight 10 if either version has leading comments, 0 if both lists are null or empty.
        /// </summary>
        private double GetLeadingCommentsTotalWeight(Declaration baseDeclaration, Declaration declaration)
        {
            return GetListTotalWeight(
                baseDeclaration.LeadingComments,
                declaration.LeadingComments,
                LEADING_COMMENTS_WEIGHT);
        }

        /// <summary>
        /// Same rule as leading comments, applied to TrailingComments.
        /// </summary>
        private double GetTrealingCommentsTotalWeight(Declaration baseDeclaration, Declaration declaration)
        {
            return GetListTotalWeight(
                baseDeclaration.TrailingComments,
                declaration.TrailingComments,
                TREALING_COMMENTS_WEIGHT);
        }

        /// <summary>
        /// Works on the Declaration base type, so any kind above can use it.
        /// </summary>
        private double GetAttributesTotalWeight(Declaration baseDeclaration, Declaration declaration)
        {
            return GetListTotalWeight(
                baseDeclaration.AttributeDeclarations,
                declaration.AttributeDeclarations,
                ATTRIBUTES_WEIGHT);
        }

        /// <summary>
        /// Weight 20 when either version has a non-empty Type string, else 0.
        /// </summary>
        private double GetOptionalTypeTotalWeight(ITypable baseDeclaration, ITypable declaration)
        {
            return GetOptionalStringFieldTotalWeight(
                baseDeclaration.Type, 
                declaration.Type,
                TYPE_WEIGHT);
        }

        /// <summary>
        /// Weight 10 when either version has a non-empty Initializer, else 0.
        /// </summary>
        private double GetInitializerTotalWeight(
            MethodDeclaration baseDeclaration, 
            MethodDeclaration declaration)
        {
            return GetOptionalStringFieldTotalWeight(
                baseDeclaration.Initializer, 
                declaration.Initializer,
                INITIALIZER_WEIGHT);
        }

        private double GetParametersTotalWeight(Parametrizable baseDeclaration, Parametrizable declaration)
        {
            // The result is treated as a parameter count for bucketing. Example: base with 2
            // parameters, other with 6, treated as 6, gives 30.
            var maxParametersCount = ListComparer<ParameterDeclaration>.GetMaxNumber(
                baseDeclaration.Parameters, 
                declaration.Parameters);

            // Exactly one gives 10. Counts below 5 that are not 1, including 0, fall to the next
            // check and give 20.
            if (maxParametersCount == 1)
                return ONE_PARAMETER_WEIGHT;

            if (maxParametersCount < MIN_PARAMETERS_COUNT_FOR_SEVERAL)
                return FEW_PARAMETERS_WEIGHT;

            return SEVERAL_PARAMETERS_WEIGHT;
        }

        private double GetOptionalStringFieldTotalWeight(
            string baseField, 
            string field, 
            double fieldWeight)
        {
            // Presence check only. For example, base "int" and other "long" give the same weight
            // as base "int" and other "int". Null and "" both count as absent.
            if (!string.IsNullOrEmpty(baseField))
                return fieldWeight;

            if (!string.IsNullOrEmpty(field))
                return fieldWeight;

            return 0;
        }

        private double GetBodyTotalWeight<T>(T baseDeclaration, T declaration)
            where T : Declaration, IBodyDeclaration
        {
            // Two null or empty bodies skip the measurer entirely and weigh 0. If only one side
            // has a body, both sides are still measured.
            if (string.IsNullOrEmpty(baseDeclaration.Body) &&
                string.IsNullOrEmpty(declaration.Body))
                return 0;

            BodyDiffComparableProxy baseComparableBody = 
                mDeclarationModificationMeasurer.GetDeclarationComparableBody(
                    baseDeclaration);

            BodyDiffComparableProxy comparableBody = 
                mDeclarationModificationMeasurer.GetDeclarationComparableBody(
                    declaration);

            // The larger side decides the bucket. For example, 10 elements in base and 30 in the
            // other gives 30, which is above 20 and not above 50, so the result is 100.
            int maxNumberElements = System.Math.Max(
                baseComparableBody.NumElements, 
                comparableBody.NumElements);

            if (maxNumberElements > MIN_BODY_SIZE_FOR_BIG)
                return BIG_BODY_WEIGHT;

            if (maxNumberElements > MIN_BODY_SIZE_FOR_MEDIUM)
                return MEDIUM_BODY_WEIGHT;

            return SMALL_BODY_WEIGHT;
        }

        /// <summary>
        /// Gives the full weight if either list has items, else 0. For example, a null base list
        /// and a one-item list give the weight. Item contents are never compared.
        /// </summary>
        double GetListTotalWeight<T>(IList<T> baseList, IList<T> list, double weight)
        {
            // A non-empty base list decides the result at once, without inspecting the other list.
            if (!IsEmptyList(baseList))
                return weight;

            if (IsEmptyList(list))
                return 0;

            return weight;
        }

        bool IsEmptyList<T>(IList<T> list)
        {
            // Null is treated the same as an empty list, so callers need not normalize missing
            // collections.
            return list == null || list.Count == 0;
        }

        /// <summary>
        /// Set once in the constructor and never replaced.
        /// </summary>
        readonly WeightDeclarationModificationMeasurer mDeclarationModificationMeasurer;
    }
}
