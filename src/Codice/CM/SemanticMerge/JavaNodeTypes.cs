/*
 * Internal node kinds with implicit values, File 0 through Method 7; adding a member in the middle
 * renumbers the members after it.
 */
namespace Codice.CM.SemanticMerge
{
    internal enum JavaNodeTypes
    {
        File,
        Package,
        Import,
        Interface,
        Class,
        Enum,
        Field,
        Method,
    }
}
