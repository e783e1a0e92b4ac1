/*
 * Base for measuring how much a declaration changed, as changes per unit from diffing two
 * comparables. Subclasses implement the declaration-level method and call the protected helper.
 * The helper turns null input, a negative result or any exception into TOTALLY_CHANGED (1.0).
 */
using System.Collections.Generic;

using Codice.CM.Client.Differences;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal abstract class DeclarationModificationMeasurer
    {
        internal abstract double GetChangesPerUnit(
            Declaration baseDeclaration,
            Declaration declaration,
            double maxAllowedChangesPerUnit);

        protected const double TOTALLY_CHANGED = 1.0;

        protected double GetChangesPerUnit(
            IDiffComparable comp1, IDiffComparable comp2,
            double maxAllowedChangesPerUnit)
        {
            if (comp1 == null || comp2 == null)
                return TOTALLY_CHANGED;

            try
            {
                double changesPerUnit = FileDiff.GetChangesPerUnit(
                    comp1, comp2, maxAllowedChangesPerUnit);

                // A negative value from FileDiff is reported as fully changed rather than passed
                // on.
                if (changesPerUnit < 0)
                    return TOTALLY_CHANGED;

                return changesPerUnit;
            }
            catch
            {
                return TOTALLY_CHANGED;
            }
        }

        /// <summary>
        /// Keyed by declaration Id and never cleared, so one measurer instance reuses bodies across
        /// all its calls.
        /// </summary>
        protected Dictionary<long, BodyDiffComparableProxy>
            mDeclarations = new Dictionary<long, BodyDiffComparableProxy>();
    }
}
