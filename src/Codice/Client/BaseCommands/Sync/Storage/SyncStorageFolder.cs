/*
 * Computes the per-repository storage folder used by the sync storage classes and creates it. When
 * a base folder is set through SetStorageFolder, the path is base/type/guid. Otherwise it is the
 * user config folder followed by sync/type/guid.
 */
using System;
using System.IO;

using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    public static class SyncStorageFolder
    {
        public static void SetStorageFolder(string folder)
        {
            // This is process-wide static state, so set it before any storage is built; null or
            // empty restores the default location.
            mBaseStorageFolder = folder;
        }

        internal static string GetRepositoryStorageFolder(
            string type, Guid repGuid)
        {
            string repositoryStorageFolder = CalculateRepositoryStorageFolder(
                type, repGuid);
            EnsureExists(repositoryStorageFolder);
            return repositoryStorageFolder;
        }

        static string CalculateRepositoryStorageFolder(
            string type, Guid repGuid)
        {
            if (!string.IsNullOrEmpty(mBaseStorageFolder))
            {
                // Guid.ToString() gives the hyphenated lowercase form, for example
                // base/<type>/0f8fad5b-d9cb-469f-a165-70867728950e.
                return string.Join(Path.DirectorySeparatorChar.ToString(),
                    new string[] { mBaseStorageFolder, type, repGuid.ToString() });
            }

            string baseFolder = UserConfigFolder.GetFolder();
            return string.Join(Path.DirectorySeparatorChar.ToString(),
                new string[] { baseFolder, SYNC_FOLDER, type, repGuid.ToString() });
        }

        static void EnsureExists(string folder)
        {
            if (Directory.Exists(folder))
                return;

            // CreateDirectory also creates any missing parent folders, such as the sync and type
            // levels.
            Directory.CreateDirectory(folder);
        }

        static string mBaseStorageFolder = null;

        const string SYNC_FOLDER = "sync";
    }
}
