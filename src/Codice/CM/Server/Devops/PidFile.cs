/*
 * Gives the path of the file holding a plug's process id, creating the pid folder on demand so
 * callers can write straight to it.
 */
using System.IO;

namespace Codice.CM.Server.Devops
{
    internal static class PidFile
    {
        internal static string GetPath(string devopsPath, string name)
        {
            string pidFolder = DevopsStoragePath.GetPidFolder(devopsPath);
            if (!Directory.Exists(pidFolder))
                Directory.CreateDirectory(pidFolder);

            return Path.Combine(pidFolder, DevopsStoragePath.GetPidFileNameFromName(name));
        }
    }
}
