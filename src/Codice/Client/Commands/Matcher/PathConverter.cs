/*
 * Converts a path to one separator style: with '\\' as separator every '/' becomes '\\', and with
 * any other separator every '\\' becomes '/'.
 */
namespace Codice.Client.Commands.Matcher
{
    public class PathConverter
    {
        public static string GetTranslatedOSPath(char pathSeparator, string path)
        {
            if (pathSeparator == '\\')
                return path.Replace('/', '\\');

            return path.Replace('\\', '/');
        }
    }
}
