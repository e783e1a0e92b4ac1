/*
 * Measures declaration change by diffing the words of each declaration's GetTextWithoutIdentifier
 * text. Equal ids short-circuit to zero. Otherwise both bodies come from the base class cache
 * keyed by id, and the diff goes through the base helper.
 */
using Codice.CM.Client.Differences;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class TextDeclarationModificationMeasurer : DeclarationModificationMeasurer
    {
        internal override double GetChangesPerUnit(
            Declaration baseDeclaration,
            Declaration declaration,
            double maxAllowedChangesPerUnit)
        {
            // A shared id means no change, without any diff.
            if (baseDeclaration.Id == declaration.Id)
                return 0.0;

            return GetBodyChangesWeight(
                baseDeclaration,
                declaration,
                maxAllowedChangesPerUnit);
        }

        double GetBodyChangesWeight(
            Declaration baseDeclaration,
            Declaration declaration,
            double maxAllowedChangesPerUnit)
        {
            BodyDiffComparableProxy baseDeclarationBody =
                GetDeclarationComparableBody(baseDeclaration);

            BodyDiffComparableProxy declarationBody =
                GetDeclarationComparableBody(declaration);

            // The helper returns 1.0 when a body is null, the diff fails or FileDiff reports a
            // negative value.
            double changesPerUnit = GetChangesPerUnit(
                baseDeclarationBody, declarationBody, maxAllowedChangesPerUnit);

            return changesPerUnit;
        }

        BodyDiffComparableProxy GetDeclarationComparableBody(
            Declaration declaration)
        {
            BodyDiffComparableProxy body;
            // The first body built for an id is reused for every later call with that id on this
            // instance.
            if (!mDeclarations.TryGetValue(declaration.Id, out body))
            {
                body = new BodyDiffComparableProxy(
                    declaration.GetTextWithoutIdentifier());
                mDeclarations.Add(declaration.Id, body);
            }
            return body;
        }
    }
}
