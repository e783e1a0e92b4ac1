/*
 * Builds the path of the "jet" folder inside the server storage folder returned by ServerPath.
 */
using System.IO;

using Codice.CM.Server;

namespace DatalayerFs
{
    public static class DefaultJetStorageDirectoryPath
    {
        public static string Get()
        {
            return Path.Combine(
                ServerPath.GetStorageFolder(),
                DEFAULT_JET_DIRECTORY);
        }

        const string DEFAULT_JET_DIRECTORY = "jet";
    }
}
