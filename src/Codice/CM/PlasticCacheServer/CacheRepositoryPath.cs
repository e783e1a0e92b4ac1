/*
 * Builds a cache folder path baseDataPath/server/repId, turning ':' into '-' and '@' into '#', so
 * "host:8087" becomes folder "host-8087".
 */
using System;
using System.IO;

using Codice.CM.Common;

namespace Codice.CM.PlasticCacheServer
{
    public static class CacheRepositoryPath
    {
        public static string Get(
            string server, RepId repId, string baseDataPath)
        {
            server = server.Replace(':', '-').Replace('@','#');

            return Path.Combine(Path.Combine(
                baseDataPath, server), repId.ToString());
        }
    }
}
