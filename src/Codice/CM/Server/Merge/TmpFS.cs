/*
 * Deletes files best effort: missing files are skipped and every exception is swallowed, so one
 * failure never stops the rest of the list.
 */
using System.Collections.Generic;
using System.IO;

namespace Codice.CM.Server.Merge
{
    internal static class TmpFS
    {
        internal static void DeleteFiles(List<string> files)
        {
            foreach (string file in files)
                DeleteFile(file);
        }

        internal static void DeleteFile(string file)
        {
            try
            {
                if (!File.Exists(file))
                    return;

                File.Delete(file);
            }
            catch { }
        }
    }
}
