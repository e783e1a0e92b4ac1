/*
 * Measures how much a declaration changed from its base version, as a fraction of its total
 * weight, within a caller-given per-unit limit. GetChangesPerUnit dispatches on the base
 * declaration's kind. Each kind's method gets per-part weights from a WeightDeclarationCalculator,
 * turns the limit into a weight budget and adds the weight of each changed part in a fixed order.
 * As soon as the running sum passes the budget it returns 1, so a caller gets either an exact
 * ratio within the limit or 1. List and body parts are measured through comparable wrappers and
 * the GetChangesPerUnit overload for comparable objects, and body proxies are cached per
 * declaration Id.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Each per-kind method returns 0 when the total weight is zero and PositiveInfinity when the
    /// two declarations are not both of its kind. Otherwise it returns 1 once the budget is
    /// exceeded, or the changed weight divided by the total weight.
    /// </summary>
    internal class WeightDeclarationModificationMeasurer : DeclarationModificationMeasurer
    {
        /// <summary>
        /// The calculator is created once here and not reassigned in this class, so every
        /// measurement by one instance shares it.
        /// </summary>
        internal WeightDeclarationModificationMeasurer()
        {
            mTotalWeightCalculator = new WeightDeclarationCalculator(this);
        }

        /// <summary>
        /// Equal Ids short-circuit to 0 before any weight is computed. Only the base declaration's
        /// runtime type is tested, and the first matching check wins. The other side is cast with
        /// as, so a declaration of a different kind arrives as null and the chosen method returns
        /// PositiveInfinity.
        /// </summary>
        internal override double GetChangesPerUnit(Declaration baseDeclaration, Declaration declaration, double maxAllowedChangesPerUnit)
        {
            if (baseDeclaration.Id == declaration.Id)
                return 0;

            // Attempt to cast into every defined declaration type
            if (baseDeclaration is UsingDeclaration)
                return GetUsingChangesPerUnit(baseDeclaration as UsingDeclaration, 
                    declaration as UsingDeclaration, maxAllowedChangesPerUnit);

            if (baseDeclaration is MethodDeclaration)
                return GetMethodChangesPerUnit(baseDeclaration as MethodDeclaration, 
                    declaration as MethodDeclaration, maxAllowedChangesPerUnit);

            if (baseDeclaration is PropertyDeclaration)
                return GetPropertyChangesPerUnit(baseDeclaration as PropertyDeclaration, 
                    declaration as PropertyDeclaration, maxAllowedChangesPerUnit);

            if (baseDeclaration is FieldDeclaration)
                return GetFieldChangesPerUnit(baseDeclaration as FieldDeclaration,
                    declaration as FieldDeclaration, maxAllowedChangesPerUnit);

            if (baseDeclaration is TypeDeclaration)
                return GetTypeChangesPerUnit(baseDeclaration as TypeDeclaration,
                    declaration as TypeDeclaration, maxAllowedChangesPerUnit);

            if (baseDeclaration is EnumDeclaration)
                return GetEnumChangesPerUnit(baseDeclaration as EnumDeclaration, 
                    declaration as EnumDeclaration, maxAllowedChangesPerUnit);

            if (baseDeclaration is DelegateDeclaration)
                return GetDelegateChangesPerUnit(baseDeclaration as DelegateDeclaration,
                    declaration as DelegateDeclaration, maxAllowedChangesPerUnit);

            if (baseDeclaration is NamespaceDeclaration)
                return GetNamespaceChangesPerUnit(baseDeclaration as NamespaceDeclaration, 
                    declaration as NamespaceDeclaration, maxAllowedChangesPerUnit);

            if (baseDeclaration is OptionDeclaration)
                return GetOptionChangesPerUnit(baseDeclaration as OptionDeclaration,
                    declaration as OptionDeclaration, maxAllowedChangesPerUnit);

            // A base declaration of any kind not tested above counts as infinitely changed.
            return double.PositiveInfinity;
        }

        /// <summary>
        /// Builds the comparable proxy for a declaration's Body once and caches it in mDeclarations
        /// under its Id. Later calls with the same Id get the cached proxy, even when passed a
        /// different object that carries that Id.
        /// </summary>
        internal BodyDiffComparableProxy 
            GetDeclarationComparableBody<T>(T declaration)
            where T : Declaration, IBodyDeclaration
        {
            BodyDiffComparableProxy declarationBody;

            if (!mDeclarations.TryGetValue(declaration.Id, out declarationBody))
            {
                declarationBody = new BodyDiffComparableProxy(declaration.Body);
                mDeclarations.Add(declaration.Id, declarationBody);
            }

            return declarationBody;
        }

        /// <summary>
        /// Using declarations are weighed only on attributes and comments. The running weight
        /// starts at 0, so the attribute comparison gets the whole budget.
        /// </summary>
        private double GetUsingChangesPerUnit(
            UsingDeclaration baseDeclaration,
            UsingDeclaration declaration,
            double maxAllowedChangesPerUnit)
        {
            if (baseDeclaration == null || declaration == null)
                return double.PositiveInfinity;

            WeightDeclaration usingTotalWeight = mTotalWeightCalculator.GetUsingTotalWeight(baseDeclaration, declaration);

            // A zero total weight returns 0 and also keeps the final division from dividing by
            // zero.
            if (usingTotalWeight.TotalWeight == 0)
                return 0;

            // Worked example: a limit of 0.25 per unit with total weight 8 gives a budget of 2. If
            // attribute changes weigh 1.5 and comment changes weigh 1, the sum 2.5 exceeds 2 and
            // the method returns 1. With the attributes alone it would return 1.5 / 8 = 0.1875.
            double maxAllowedChangesWeight = maxAllowedChangesPerUnit * usingTotalWeight.TotalWeight;

            double currentChangesWeight = 
                GetAttributesChangesWeight(baseDeclaration, declaration, 0, maxAllowedChangesWeight, usingTotalWeight);

            // The strict > means a change exactly equal to the budget is still measured. Each
            // check returns before later, costlier list or body comparisons run.
            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += 
                GetCommentChangesWeight(baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, usingTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            return currentChangesWeight / usingTotalWeight.TotalWeight;
        }

        /// <summary>
        /// Parts are added in the order alias, inheritance, modifiers, attributes, comments. List
        /// comparisons later in the order see a smaller remaining budget.
        /// </summary>
        private double GetTypeChangesPerUnit(
            TypeDeclaration baseDeclaration,
            TypeDeclaration declaration,
            double maxAllowedChangesPerUnit)
        {
            if (baseDeclaration == null || declaration == null)
                return double.PositiveInfinity;

            WeightDeclaration typeTotalWeight = mTotalWeightCalculator.GetTypeTotalWeight(baseDeclaration, declaration);

            if (typeTotalWeight.TotalWeight == 0)
                return 0;

            double maxAllowedChangesWeight = maxAllowedChangesPerUnit * typeTotalWeight.TotalWeight;

            // Alias is all-or-nothing, so it needs no budget arguments and is measured first.
            double currentChangesWeight = 
                GetAliasChangesWeight(baseDeclaration, declaration, typeTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += 
                GetInheritanceChangesWeight(baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, typeTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += 
                GetModifiersChangesWeight(baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, typeTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += 
                GetAttributesChangesWeight(baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, typeTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += 
                GetCommentChangesWeight(baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, typeTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            return currentChangesWeight / typeTotalWeight.TotalWeight;
        }

        /// <summary>
        /// The enum type uses the optional comparison: a missing Type and an empty Type weigh
        /// nothing, while adding, removing or changing one costs TypeWeight.
        /// </summary>
        private double GetEnumChangesPerUnit(
            EnumDeclaration baseDeclaration,
            EnumDeclaration declaration,
            double maxAllowedChangesPerUnit)
        {
            if (baseDeclaration == null || declaration == null)
                return double.PositiveInfinity;

            WeightDeclaration totalWeight = mTotalWeightCalculator.GetEnumTotalWeight(baseDeclaration, declaration);

            if (totalWeight.TotalWeight == 0)
                return 0;

            double maxAllowedChangesWeight = maxAllowedChangesPerUnit * totalWeight.TotalWeight;

            double currentChangesWeight = 
                GetOptionalTypeChangesWeight(baseDeclaration, declaration, totalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            // The enum body is compared as text through the cached proxies. An existing budget
            // check has already passed, so the remaining budget is not negative.
            currentChangesWeight += GetBodyChangesWeight(
                    baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, totalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += GetModifiersChangesWeight(
                baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, totalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += GetAttributesChangesWeight(
                baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, totalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += GetCommentChangesWeight(
                baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, totalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            return currentChangesWeight / totalWeight.TotalWeight;
        }

        /// <summary>
        /// The property type uses the mandatory comparison, so any string inequality costs the full
        /// TypeWeight, including null against empty.
        /// </summary>
        private double GetPropertyChangesPerUnit(
            PropertyDeclaration baseDeclaration,
            PropertyDeclaration declaration,
            double maxAllowedChangesPerUnit)
        {
            if (baseDeclaration == null || declaration == null)
                return double.PositiveInfinity;

            WeightDeclaration propertyTotalWeight = mTotalWeightCalculator.GetPropertyTotalWeight(baseDeclaration, declaration);
            // If this is zero the method returns 0 at once, before any part is compared.
            if (propertyTotalWeight.TotalWeight == 0)
                return 0;

            double maxAllowedChangesWeight = maxAllowedChangesPerUnit * propertyTotalWeight.TotalWeight;

            double currentChangesWeight = 
                GetMandatoryTypeChangesWeight(baseDeclaration, declaration, propertyTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += GetBodyChangesWeight(
                    baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, propertyTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += GetModifiersChangesWeight(
                baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, propertyTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += GetAttributesChangesWeight(
                baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, propertyTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += GetCommentChangesWeight(
                baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, propertyTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            return currentChangesWeight / propertyTotalWeight.TotalWeight;
        }

        /// <summary>
        /// Options, like usings and namespaces, are weighed only on attributes and then comments.
        /// </summary>
        private double GetOptionChangesPerUnit(
            OptionDeclaration baseDeclaration,
            OptionDeclaration declaration,
            double maxAllowedChangesPerUnit)
        {
            if (baseDeclaration == null || declaration == null)
                return double.PositiveInfinity;

            WeightDeclaration optionTotalWeight = mTotalWeightCalculator.GetOptionTotalWeight(baseDeclaration, declaration);
            if (optionTotalWeight.TotalWeight == 0)
                return 0;

            double maxAllowedChangesWeight = maxAllowedChangesPerUnit * optionTotalWeight.TotalWeight;
            double currentChangesWeight =
                GetAttributesChangesWeight(baseDeclaration, declaration, 0, maxAllowedChangesWeight, optionTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight +=
                GetCommentChangesWeight(baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, optionTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            return currentChangesWeight / optionTotalWeight.TotalWeight;
        }

        /// <summary>
        /// Namespace declarations are weighed only on attributes and comments, with the same budget
        /// arithmetic as usings.
        /// </summary>
        private double GetNamespaceChangesPerUnit(
            NamespaceDeclaration baseDeclaration,
            NamespaceDeclaration declaration,
            double maxAllowedChangesPerUnit)
        {
            if (baseDeclaration == null || declaration == null)
                return double.PositiveInfinity;

            WeightDeclaration namespaceTotalWeight = mTotalWeightCalculator.GetNamespaceTotalWeight(baseDeclaration, declaration);
            if (namespaceTotalWeight.TotalWeight == 0)
                return 0;

            double maxAllowedChangesWeight = maxAllowedChangesPerUnit * namespaceTotalWeight.TotalWeight;

            double currentChangesWeight = 
                GetAttributesChangesWeight(baseDeclaration, declaration, 0, maxAllowedChangesWeight, namespaceTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += 
                GetCommentChangesWeight(baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, namespaceTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            return currentChangesWeight / namespaceTotalWeight.TotalWeight;
        }

        /// <summary>
        /// Methods have the longest chain. Alias, return type and initializer are all-or-nothing
        /// string checks that ignore the budget. Parameters, body, modifiers, attributes and
        /// comments are then measured against whatever budget remains.
        /// </summary>
        private double GetMethodChangesPerUnit(
            MethodDeclaration baseDeclaration,
            MethodDeclaration declaration,
            double maxAllowedChangesPerUnit)
        {
            if (baseDeclaration == null || declaration == null)
                return double.PositiveInfinity;

            WeightDeclaration methodTotalWeight = mTotalWeightCalculator.GetMethodTotalWeight(baseDeclaration, declaration);
            if (methodTotalWeight.TotalWeight == 0)
                return 0;

            double maxAllowedChangesWeight = maxAllowedChangesPerUnit * methodTotalWeight.TotalWeight;
            double currentChangesWeight = 
                GetAliasChangesWeight(baseDeclaration, declaration, methodTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            // The return type is mandatory, so null against empty counts as a change. The
            // initializer checked next is optional, so absent and empty are treated as equal.
            currentChangesWeight += GeReturnTypeChangesWeight(
                    baseDeclaration, declaration, methodTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += GetInitializerChangesWeight(
                    baseDeclaration, declaration, methodTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            // Parameters are the first part here that receives the running weight, so their nested
            // comparison is capped by the budget left after the three string checks.
            currentChangesWeight += GetParametersChangesWeight(
                    baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, methodTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += GetBodyChangesWeight(
                    baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, methodTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += GetModifiersChangesWeight(
                baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, methodTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += GetAttributesChangesWeight(
                baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, methodTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += GetCommentChangesWeight(
                baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, methodTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            return currentChangesWeight / methodTotalWeight.TotalWeight;
        }

        /// <summary>
        /// Fields check comments before attributes, unlike the other kinds. This changes only which
        /// part can trigger the early return of 1.
        /// </summary>
        private double GetFieldChangesPerUnit(
            FieldDeclaration baseDeclaration,
            FieldDeclaration declaration,
            double maxAllowedChangesPerUnit)
        {
            if (baseDeclaration == null || declaration == null)
                return double.PositiveInfinity;

            WeightDeclaration fieldTotalWeight = mTotalWeightCalculator.GetFieldTotalWeight(baseDeclaration, declaration);
            if (fieldTotalWeight.TotalWeight == 0)
                return 0;

            double maxAllowedChangesWeight = maxAllowedChangesPerUnit * fieldTotalWeight.TotalWeight;
            double currentChangesWeight = 
                GetAliasChangesWeight(baseDeclaration, declaration, fieldTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            // The field type uses the mandatory string comparison, which is the same rule as for
            // properties.
            currentChangesWeight +=
                GetMandatoryTypeChangesWeight(baseDeclaration, declaration, fieldTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            // Variables follow the shared list rules, so emptying or filling the list costs the
            // whole VariablesWeight.
            currentChangesWeight +=
               GetVariableChangesWeight(baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, fieldTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += GetModifiersChangesWeight(
                baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, fieldTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += GetCommentChangesWeight(
                baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, fieldTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += GetAttributesChangesWeight(
                baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, fieldTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            return currentChangesWeight / fieldTotalWeight.TotalWeight;
        }

        /// <summary>
        /// Delegates have no alias or body. They are weighed on return type, parameters, modifiers,
        /// comments and attributes, in that order.
        /// </summary>
        private double GetDelegateChangesPerUnit(
            DelegateDeclaration baseDeclaration,
            DelegateDeclaration declaration,
            double maxAllowedChangesPerUnit)
        {
            if (baseDeclaration == null || declaration == null)
                return double.PositiveInfinity;

            WeightDeclaration delegateTotalWeight = mTotalWeightCalculator.GetDeletegateTotalWeight(baseDeclaration, declaration);
            if (delegateTotalWeight.TotalWeight == 0)
                return 0;

            double maxAllowedChangesWeight = maxAllowedChangesPerUnit * delegateTotalWeight.TotalWeight;
            // The return type is the first part measured, so it alone can exceed the budget and
            // end the measurement.
            double currentChangesWeight =
                GeReturnTypeChangesWeight(baseDeclaration, declaration, delegateTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight +=
               GetParametersChangesWeight(baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, delegateTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += GetModifiersChangesWeight(
                baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, delegateTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += GetCommentChangesWeight(
                baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, delegateTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            currentChangesWeight += GetAttributesChangesWeight(
                baseDeclaration, declaration, currentChangesWeight, maxAllowedChangesWeight, delegateTotalWeight);

            if (currentChangesWeight > maxAllowedChangesWeight)
                return 1;

            return currentChangesWeight / delegateTotalWeight.TotalWeight;
        }

        /// <summary>
        /// Null and zero-length lists count as the same, so a null list against an empty list is
        /// never a change.
        /// </summary>
        private bool IsEmptyList<T>(IList<T> list)
        {
            return list == null || list.Count == 0;
        }

        /// <summary>
        /// Any Alias difference by Equals costs the whole AliasWeight; there is no partial alias
        /// weight.
        /// </summary>
        private double GetAliasChangesWeight(
            Declaration baseDeclaration,
            Declaration declaration,
            WeightDeclaration declarationTotalWeight)
        {
            if (!baseDeclaration.Alias.Equals(declaration.Alias))
                return declarationTotalWeight.AliasWeight;

            return 0;
        }

        /// <summary>
        /// Attribute lists use the shared list rules with AtributesWeight and the caller's running
        /// weight.
        /// </summary>
        private double GetAttributesChangesWeight(
            Declaration baseDeclaration,
            Declaration declaration,
            double currentChangesWeight,
            double maxAllowedChangesWeight,
            WeightDeclaration declarationTotalWeight)
        {
            return GetListFieldChangesWeight(
                baseDeclaration.AttributeDeclarations,
                declaration.AttributeDeclarations,
                declarationTotalWeight.AtributesWeight,
                currentChangesWeight,
                maxAllowedChangesWeight);
        }

        /// <summary>
        /// Leading and trailing comments are two separate lists with their own weights, and the
        /// result is the sum of both.
        /// </summary>
        private double GetCommentChangesWeight(
            Declaration baseDeclaration,
            Declaration declaration,
            double currentChangesWeight,
            double maxAllowedChangesWeight,
            WeightDeclaration declarationTotalWeight)
        {
            double leadingCommentsChangesWeight = 
                GetListFieldChangesWeight(baseDeclaration.LeadingComments,
                    declaration.LeadingComments,
                    declarationTotalWeight.LeadingCommentsWeight,
                    currentChangesWeight,
                    maxAllowedChangesWeight);

            // The weight found so far is returned here. The caller adds it to its running weight
            // and then compares the sum against the budget.
            if (leadingCommentsChangesWeight > maxAllowedChangesWeight)
                return leadingCommentsChangesWeight;

            // The trailing comparison receives the weight already spent plus the leading weight,
            // so it only gets the budget left after both.
            double treailingCommentsChangesWeight = 
                GetListFieldChangesWeight(baseDeclaration.TrailingComments,
                    declaration.TrailingComments,
                    declarationTotalWeight.TrealingCommetnsWeight,
                    currentChangesWeight + leadingCommentsChangesWeight,
                    maxAllowedChangesWeight);

            if (leadingCommentsChangesWeight + treailingCommentsChangesWeight > maxAllowedChangesWeight)
                return leadingCommentsChangesWeight + treailingCommentsChangesWeight;

            return leadingCommentsChangesWeight + treailingCommentsChangesWeight;
        }

        private double GetInheritanceChangesWeight(
            TypeDeclaration baseDeclaration,
            TypeDeclaration declaration,
            double currentChangesWeight,
            double maxAllowedChangesWeight,
            WeightDeclaration declarationTotalWeight)
        {
            return GetListFieldChangesWeight(
                baseDeclaration.Inheritance,
                declaration.Inheritance,
                declarationTotalWeight.InheritanceWeight,
                currentChangesWeight,
                maxAllowedChangesWeight);
        }

        private double GetVariableChangesWeight(
            FieldDeclaration baseDeclaration,
            FieldDeclaration declaration,
            double currentChangesWeight,
            double maxAllowedChangesWeight,
            WeightDeclaration declarationTotalWeight)
        {
            return GetListFieldChangesWeight(
                baseDeclaration.Variables,
                declaration.Variables,
                declarationTotalWeight.VariablesWeight,
                currentChangesWeight,
                maxAllowedChangesWeight);
        }

        /// <summary>
        /// Parametrizable lets methods and delegates share this method; their parameter lists are
        /// compared like any other list part.
        /// </summary>
        private double GetParametersChangesWeight(
            Parametrizable baseDeclaration,
            Parametrizable declaration,
            double currentChangesWeight,
            double maxAllowedChangesWeight,
            WeightDeclaration declarationTotalWeight)
        {
            return GetListFieldChangesWeight(
                baseDeclaration.Parameters,
                declaration.Parameters,
                declarationTotalWeight.ParameterWeight,
                currentChangesWeight,
                maxAllowedChangesWeight);
        }

        /// <summary>
        /// The mandatory and optional type checks differ only in how they treat null and empty
        /// strings.
        /// </summary>
        private double GetMandatoryTypeChangesWeight(
            ITypable baseDeclaration,
            ITypable declaration,
            WeightDeclaration declarationTotalWeight)
        {
            return GetMandatoryStringFieldChangesWeight(baseDeclaration.Type, declaration.Type, declarationTotalWeight.TypeWeight);
        }

        private double GetOptionalTypeChangesWeight(
            ITypable baseDeclaration,
            ITypable declaration,
            WeightDeclaration declarationTotalWeight)
        {
            return GetOptionalStringFieldChangesWeight(baseDeclaration.Type, declaration.Type, declarationTotalWeight.TypeWeight);
        }

        private double GetInitializerChangesWeight(
            MethodDeclaration baseDeclaration,
            MethodDeclaration declaration,
            WeightDeclaration declarationTotalWeight)
        {
            return GetOptionalStringFieldChangesWeight(
                baseDeclaration.Initializer,
                declaration.Initializer,
                declarationTotalWeight.InitialializerWeight);
        }

        private double GeReturnTypeChangesWeight(
            IReturnableType baseDeclaration,
            IReturnableType declaration,
            WeightDeclaration declarationTotalWeight)
        {
            return GetMandatoryStringFieldChangesWeight(
                baseDeclaration.ReturnType,
                declaration.ReturnType,
                declarationTotalWeight.ReturnTypeWeight);
        }

        /// <summary>
        /// Uses the string != operator, which compares by value: "int" against "int" costs 0, "int"
        /// against "long" costs fieldWeight, and null against "" also costs fieldWeight.
        /// </summary>
        private double GetMandatoryStringFieldChangesWeight(
            string baseField,
            string field,
            double fieldWeight)
        {
            if (baseField != field)
                return fieldWeight;

            return 0;
        }

        /// <summary>
        /// Null and empty both count as absent, and the three branches cover added, removed and
        /// changed. So null against "" costs 0, while "a" against "b" costs fieldWeight. Equals
        /// here is ordinal and case-sensitive.
        /// </summary>
        private double GetOptionalStringFieldChangesWeight(
            string baseField,
            string field,
            double fieldWeight)
        {
            if (string.IsNullOrEmpty(baseField)
                && !string.IsNullOrEmpty(field))
                return fieldWeight;

            else if (!string.IsNullOrEmpty(baseField)
                && string.IsNullOrEmpty(field))
                return fieldWeight;

            else if (!string.IsNullOrEmpty(baseField)
               && !string.IsNullOrEmpty(field)
               && !baseField.Equals(field))
                return fieldWeight;

            return 0;
        }

        /// <summary>
        /// Modifier lists use the shared list rules with ModifiersWeight.
        /// </summary>
        private double GetModifiersChangesWeight(
            IModifiable baseDeclaration,
            IModifiable declaration,
            double currentChangesWeight,
            double maxAllowedChangesWeight,
            WeightDeclaration declarationTotalWeight)
        {
            return GetListFieldChangesWeight(
                baseDeclaration.Modifiers,
                declaration.Modifiers,
                declarationTotalWeight.ModifiersWeight,
                currentChangesWeight,
                maxAllowedChangesWeight);
        }

        /// <summary>
        /// Body text that appears or disappears costs the whole BodyWeight. A detailed comparison
        /// runs only when both sides have text.
        /// </summary>
        private double GetBodyChangesWeight<T>(
            T baseDeclaration,
            T declaration,
            double currentChangesWeight,
            double maxAllowedChangesWeight,
            WeightDeclaration declarationTotalWeight)
            where T : Declaration, IBodyDeclaration
        {
            if (string.IsNullOrEmpty(baseDeclaration.Body) && !string.IsNullOrEmpty(declaration.Body))
                return declarationTotalWeight.BodyWeight;

            if (!string.IsNullOrEmpty(baseDeclaration.Body) && string.IsNullOrEmpty(declaration.Body))
                return declarationTotalWeight.BodyWeight;

            if (string.IsNullOrEmpty(baseDeclaration.Body) && string.IsNullOrEmpty(declaration.Body))
                return 0;

            // CHANGED FIELD
            double maxAllowedFieldWeight = maxAllowedChangesWeight - currentChangesWeight;
            // The remaining budget becomes a cap for the nested measurement. Callers run this only
            // after a budget check passes, so the remainder is at least 0. For example, 0.3 left
            // with BodyWeight 2 gives Ceiling(0.15) = 1, and 0 left gives 0, so the cap is 1
            // whenever any budget remains.
            double fieldMaxChanges;
            if (maxAllowedFieldWeight >= declarationTotalWeight.BodyWeight)
                fieldMaxChanges = 1;
            else
                fieldMaxChanges = System.Math.Ceiling(maxAllowedFieldWeight / declarationTotalWeight.BodyWeight);

            // Both proxies come from the per-Id cache, so measuring the same declaration again
            // reuses its proxy.
            BodyDiffComparableProxy comparableBase = GetDeclarationComparableBody(baseDeclaration);
            BodyDiffComparableProxy comparable = GetDeclarationComparableBody(declaration);

            // Any per-unit result of 1 or more costs the full BodyWeight. A smaller result scales
            // the weight: 0.4 of a BodyWeight of 5 adds 2.
            double bodyPerUnit = GetChangesPerUnit(comparableBase, comparable, fieldMaxChanges);
            if (bodyPerUnit >= 1)
                return declarationTotalWeight.BodyWeight;

            return bodyPerUnit * declarationTotalWeight.BodyWeight;
        }

        /// <summary>
        /// Shared rule for every list-valued part: both lists empty costs 0, and one side empty
        /// costs the whole fieldWeight. Only two non-empty lists are compared through
        /// ListDiffComparableWrapper.
        /// </summary>
        private double GetListFieldChangesWeight<T>(
            IList<T> baseList,
            IList<T> list, 
            double fieldWeight,
            double currentChangesWeight,
            double maxAllowedChangesWeight)
        {
            // NO CHANGED FIELD
            if (IsEmptyList(baseList) && IsEmptyList(list))
                return 0;

            // ADDED FIELD
            if (IsEmptyList(baseList) && !IsEmptyList(list))
                return fieldWeight;

            // REMOVED FIELD
            if (!IsEmptyList(baseList) && IsEmptyList(list))
                return fieldWeight;

            // CHANGED FIELD
            double maxAllowedFieldWeight = maxAllowedChangesWeight - currentChangesWeight;
            // Works the same way as the body cap: 1 when the remaining budget covers the whole
            // field or any budget remains, and 0 when none does.
            double fieldMaxChanges;
            if (maxAllowedFieldWeight >= fieldWeight)
                fieldMaxChanges = 1;
            else
                fieldMaxChanges = System.Math.Ceiling(maxAllowedFieldWeight / fieldWeight);

            ListDiffComparableWrapper<T> comparableBase = new ListDiffComparableWrapper<T>(baseList);
            ListDiffComparableWrapper<T> comparable = new ListDiffComparableWrapper<T>(list);

            // A result of 1 or more is clamped to fieldWeight. Otherwise the fraction scales it,
            // e.g. 0.5 on a list of weight 3 adds 1.5.
            double listPerUnit = GetChangesPerUnit(comparableBase, comparable, fieldMaxChanges);
            if (listPerUnit >= 1)
                return fieldWeight;

            return listPerUnit * fieldWeight;
        }

        /// <summary>
        /// Supplies the total and per-part weights for each declaration kind; the per-kind methods
        /// read every budget from it.
        /// </summary>
        WeightDeclarationCalculator mTotalWeightCalculator;
    }
}
