/*
 * Declares a conflict resolution that keeps both sides through one call with no arguments.
 */
namespace Codice.CM.SemanticMerge
{
    public interface IKeepBothResolution
    {
        void KeepBoth();
    }
}
