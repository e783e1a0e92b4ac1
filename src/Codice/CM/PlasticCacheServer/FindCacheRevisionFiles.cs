/*
 * Lists the cache files on disk that belong to a set of revision ids within one repository folder.
 * Ids are first grouped by their two-character folder name, so each folder is listed only once.
 * Every file whose name prefix matches a wanted hexadecimal id is returned, giving one entry per
 * cached segment. A missing repository or revision folder contributes nothing.
 */
using Codice.CM.Data;
using Codice.LogWrapper;
using System.Collections.Generic;
using System.IO;

namespace Codice.CM.PlasticCacheServer
{
    internal static class FindCacheRevisionFiles
    {
        internal static List<string> Find(
            string repFolder,
            ICollection<long> revIds)
        {
            List<string> diskFiles = new List<string>();

            if (!Directory.Exists(repFolder))
                return diskFiles;

            Dictionary<string, HashSet<string>> revisionsPerRevFolder =
                GetRevisionHexIdsByRevisionFolder(revIds);

            foreach (string revisionsFolderName in revisionsPerRevFolder.Keys)
            {
                string revsFolder = CacheRevisionPath.GetFolderPath(
                    repFolder, revisionsFolderName);

                FindRevisionsFilesOnFolder(
                    revsFolder, revisionsPerRevFolder[revisionsFolderName], diskFiles);
            }

            return diskFiles;
        }

        /// <summary>
        /// Example: ids 4096 and 4351 give hex "1000" and "10FF", both under folder "10"; duplicate
        /// ids collapse in the HashSet.
        /// </summary>
        static Dictionary<string, HashSet<string>>
            GetRevisionHexIdsByRevisionFolder(ICollection<long> revIds)
        {
            Dictionary<string, HashSet<string>> result =
                new Dictionary<string, HashSet<string>>();

            foreach (long revId in revIds)
            {
                string revHexId = CacheRevisionPath.GetRevisionHexId(revId);
                string revFolderName = CacheRevisionPath.GetFolderName(revHexId);

                HashSet<string> folderRevisions;
                if (!result.TryGetValue(revFolderName, out folderRevisions))
                {
                    folderRevisions = new HashSet<string>();
                    result.Add(revFolderName, folderRevisions);
                }

                folderRevisions.Add(revHexId);
            }

            return result;
        }

        static void FindRevisionsFilesOnFolder(
           string revsFolder,
           HashSet<string> revHexIds,
           List<string> diskFiles)
        {
            if (!Directory.Exists(revsFolder))
                return;

            // Files match by the text before the first '-' in their name, so "1000-0" and "1000-1"
            // both match id 4096.
            string[] files = Directory.GetFiles(revsFolder);
            if (files == null || files.Length == 0)
                return;

            foreach (string file in files)
            {
                string revisionHexId = CacheRevisionPath.GetRevisionHexIdFromPath(file);
                if (revHexIds.Contains(revisionHexId))
                    diskFiles.Add(file);
            }
        }
    }
}
