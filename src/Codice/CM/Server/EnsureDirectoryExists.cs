using System.IO;

namespace Codice.CM.Server
{
    public static class EnsureDirectoryExists
    {
        public static void Create(string path)
        {
            if (Directory.Exists(path))
                return;

            try
            {
                // Another process may create the directory between the Exists check and this call.
                Directory.CreateDirectory(path);
            }
            catch
            {
                // We need to take into account several processes reading or writing
                // the directories. Directory.Create() could fail despite having
                // checked for Directory existence just before.
                // If the directory was created after Directory.Exists then
                // just proceed
                if (!Directory.Exists(path))
                    throw;
            }
        }
    }
}
