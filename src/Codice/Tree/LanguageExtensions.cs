/*
 * Maps a Language value to a display name and to a file extension. For names, unlisted values fall
 * back to the enum member's own name, and for extensions they fall back to ".txt". External has a
 * name entry but no extension entry, so its extension is ".txt".
 */
namespace Codice.Tree
{
    public static class LanguageExtensions
    {
        public static string GetName(this Language language)
        {
            switch (language)
            {
                case Language.CSharp:
                    return "C#";
                case Language.VB:
                    return "VB.net";
                case Language.Java:
                    return "Java";
                case Language.C:
                    return "C";
                case Language.External:
                    return "External";
                case Language.CPlusPlus:
                    return "C++";
                case Language.PHP:
                    return "PHP";
                default:
                    // Any other member is shown by its enum name as ToString gives it.
                    return language.ToString();
            }
        }

        public static string GetFileExtension(this Language language)
        {
            switch (language)
            {
                case Language.CSharp:
                    return ".cs";
                case Language.VB:
                    return ".vb";
                case Language.Java:
                    return ".java";
                case Language.C:
                    return ".c";
                case Language.CPlusPlus:
                    return ".cpp";
                case Language.PHP:
                    return ".php";
                default:
                    // Covers External as well as any value not listed above.
                    return ".txt";
            }
        }
    }
}
