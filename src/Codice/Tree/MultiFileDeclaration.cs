/*
 * Container declaration built with every argument null, so GetText returns an empty string;
 * IsMultiFileDeclaration tests for this type.
 */
namespace Codice.Tree
{
    public class MultiFileDeclaration : ContainerDeclaration
    {
        public MultiFileDeclaration()
            : base(null, null, null, null, null, null, null, null)
        {
        }

        public static bool IsMultiFileDeclaration(Declaration declaration)
        {
            return declaration is MultiFileDeclaration;
        }
    }
}
