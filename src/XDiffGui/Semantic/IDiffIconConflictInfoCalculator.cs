/*
 * Computes the DiffIconConflictInfo for one semantic Difference.
 */
using Codice.CM.SemanticMerge;

namespace XDiffGui.Semantic
{
    public interface IDiffIconConflictInfoCalculator
    {
        DiffIconConflictInfo GetConflictInfo(Difference diff);
    }
}
