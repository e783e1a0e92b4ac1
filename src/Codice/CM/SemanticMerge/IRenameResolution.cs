/*
 * Declares a resolution that renames the source side to the given new name.
 */
namespace Codice.CM.SemanticMerge
{
    public interface IRenameResolution
    {
        void RenameSource(string newName);
    }
}
