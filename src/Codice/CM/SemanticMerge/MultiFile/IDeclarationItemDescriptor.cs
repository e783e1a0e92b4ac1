/*
 * Declares a lookup from a Declaration to a long item id.
 */
using Codice.CM.Common;
using Codice.Tree;

namespace Codice.CM.SemanticMerge.MultiFile
{
    public interface IDeclarationItemDescriptor
    {
        long GetItemId(Declaration declaration);
    }
}
