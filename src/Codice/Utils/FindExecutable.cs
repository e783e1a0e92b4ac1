/*
 * Returns the full path of the first PATH entry that contains exeName, or an empty string when
 * none does.
 */
using System;
using System.IO;

namespace Codice.Utils
{
    public static class FindExecutable
    {
        public static string LocateInPathEnvironentVariable(string exeName)
        {
            // Entries are split on ';' and checked in order, so earlier entries win.
            string[] pathArray = Environment.GetEnvironmentVariable("PATH").Split(';');

            foreach (string path in pathArray)
            {
                string filePath = Path.Combine(path, exeName);
                if (File.Exists(Path.Combine(path, exeName)))
                    return filePath;
            }

            return string.Empty;
        }
    }
}
