/*
 * Returns the path from its last dot onward, dot included, such as ".gz" for "a.tar.gz", or an
 * empty string when there is no dot.
 */
namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    internal static class ExtensionProvider
    {
        internal static string GetExtension(
            string path)
        {
            int i = path.LastIndexOf(".");
            if (i == -1)
                return string.Empty;

            return path.Substring(i);
        }
    }
}
