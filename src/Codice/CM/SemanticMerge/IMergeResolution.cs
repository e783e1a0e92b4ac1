/*
 * Declares a resolution that merges using the given resulting declaration text.
 */
namespace Codice.CM.SemanticMerge
{
    public interface IMergeResolution
    {
        void Merge(string declarationText);
    }
}
