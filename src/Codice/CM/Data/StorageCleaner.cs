/*
 * Wipes the file-system datalayer's storage and then rebuilds the datalayer from configuration;
 * under SQL it only prints a message.
 */
using System;

namespace Codice.CM.Data
{
    public static class StorageCleaner
    {
        public static void CleanDatalayerFs()
        {
            if (!Datalayer.IsFsDatalayer)
            {
                Console.WriteLine("The current backend is not datalayerfs");
                return;
            }

            Datalayer.Fs().Clean();
            Datalayer.Initialize();
        }
    }
}
