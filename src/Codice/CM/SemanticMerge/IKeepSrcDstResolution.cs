/*
 * Declares a resolution that picks one side, source or destination, with calls that take no
 * arguments.
 */
namespace Codice.CM.SemanticMerge
{
    public interface IKeepSrcDstResolution
    {
        void KeepSource();
        void KeepDestination();
    }
}
