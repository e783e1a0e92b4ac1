/*
 * Turns an assembly into a file path. A file URI code base is preferred, unescaped through
 * LocalPath. Location is used when there is no code base or it is not a local file.
 */
using System;
using System.IO;
using System.Reflection;


namespace Codice.Utils
{
    public class AssemblyLocation
    {
        public static string GetAssemblyLocation(Assembly assembly)
        {
            string codeBase = assembly.EscapedCodeBase;

            if (codeBase == null)
                return assembly.Location;

            Uri uri;

            if (!Uri.TryCreate(codeBase, UriKind.Absolute, out uri))
                return assembly.Location;

            if (!uri.IsFile)
                return assembly.Location;

            return uri.LocalPath;
        }

        public static string GetAssemblyDirectory(Assembly assembly)
        {
            return Path.GetDirectoryName(GetAssemblyLocation(assembly));
        }

        public static string GetAssemblyParentDirectory(Assembly assembly)
        {
            // Goes one level above the assembly's folder.
            return Directory.GetParent(
                GetAssemblyDirectory(assembly)).FullName;
        }
    }
}
