/*
 * Gives the folder of the assembly that contains this code, found through AssemblyLocation.
 */
using System.Reflection;

namespace Codice.Utils
{
    public class ApplicationLocation
    {
        public static string GetAppPath()
        {
            return AssemblyLocation.GetAssemblyDirectory(Assembly.GetExecutingAssembly());
        }
    }
}
