/*
 * Writes an item as item id, '@', repository id, and reads the item id back from the front of a
 * declaration's file identifier.
 */
using Codice.CM.SemanticMerge.MultiFile;
using Codice.Tree;

namespace Codice.CM.Server.Merge.MultiFile
{
    public class DeclarationItemDescriptor : IDeclarationItemDescriptor
    {
        const char SEPARATOR = '@';

        public long GetItemId(Declaration declaration)
        {
            return GetItemDescriptor(declaration);
        }

        static long GetItemDescriptor(Declaration declaration)
        {
            // Takes the text before the first '@'; for an identifier built as 42, '@' and a
            // repository id, this returns 42. long.Parse throws if that part is not a number.
            string[] parts = declaration.FileIdentifier.Split(SEPARATOR);
            return long.Parse(parts[0]);
        }

        public static string GetItemDescriptor(Common.RepId repId, long entryItemId)
        {
            return entryItemId.ToString() + SEPARATOR + repId.ToString();
        }
    }
}
