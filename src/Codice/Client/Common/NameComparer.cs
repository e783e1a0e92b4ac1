/*
 * Implements INameComparer by delegating name equality to PathHelper.IsSameName, with no rules of
 * its own.
 */
using Codice.CM.Common.Tree;

namespace Codice.Client.Common
{
    public class NameComparer : INameComparer
    {
        public bool IsSameName(string nameA, string nameB)
        {
            return PathHelper.IsSameName(nameA, nameB);
        }
    }
}
