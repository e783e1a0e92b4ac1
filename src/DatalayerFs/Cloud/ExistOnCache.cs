/*
 * Checks whether cached revision segments are present on local disk by probing the file paths that
 * CacheRevisionPath builds under a repository cache folder.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;

namespace DatalayerFs.Cloud
{
    internal static class ExistOnCache
    {
        internal static bool Exists(string repFolder, DataObjIdPlusSegment segment)
        {
            return File.Exists(CacheRevisionPath.GetFullPathToRead(
                repFolder, segment.ObjId, segment.Segment));
        }

        /// <summary>
        /// Every cache file found for the given revisions is mapped back to its revision id; the
        /// HashSet collapses several segment files of one revision into a single entry.
        /// </summary>
        internal static HashSet<long> GetExistingRevisions(
            string repFolder, ICollection<long> revIds)
        {
            List<string> files = FindCacheRevisionFiles.Find(
                repFolder, revIds);

            if (files.Count == 0)
                return new HashSet<long>();

            HashSet<long> existingDataids = new HashSet<long>();
            foreach (string file in files)
                existingDataids.Add(CacheRevisionPath.GetRevisionIdFromPath(file));

            return existingDataids;
        }
    }
}
