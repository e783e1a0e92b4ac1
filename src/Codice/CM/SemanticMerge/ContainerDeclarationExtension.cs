/*
 * Computes the line on which a container declaration's closing text begins.
 */
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public static class ContainerDeclarationExtension
    {
        public static int GetEndStartLine(this ContainerDeclaration declaration)
        {
            // Example: if GetLines yields 3 lines for EndText and EndLine is 40, newlines is 2 and
            // the result is 38.
            int newlines = TextComparer.GetLines(declaration.EndText,
                CompareOptions.None).Count - 1;

            return declaration.LocationSpan.EndLine - newlines;
        }
    }
}
