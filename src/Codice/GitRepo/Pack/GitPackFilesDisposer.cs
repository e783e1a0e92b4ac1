/*
 * Disposes of a pack's .idx and .pack files once they are no longer needed. If the git server
 * configuration sets debug.packfiles, both files are moved into that folder; otherwise they are
 * deleted. Errors are logged as warnings and not rethrown, so disposal never fails the caller.
 */
using System;
using System.IO;

using Codice.LogWrapper;

namespace Codice.GitRepo.Pack
{
    internal static class GitPackFilesDisposer
    {
        /// <summary>
        /// Only the .idx path is passed in; the .pack path is derived from it by
        /// ReplaceIdxByPackExtension.
        /// </summary>
        internal static void Dispose(string cleanIdxFilePath)
        {
            string debugPackFilesFolder = Config.GitServerConf.GetConfiguration().DebugPackFiles;

            if (string.IsNullOrEmpty(debugPackFilesFolder))
            {
                DeletePackageFiles(cleanIdxFilePath);
                return;
            }

            MovePackageFiles(cleanIdxFilePath, debugPackFilesFolder);
        }

        static void DeletePackageFiles(string idxPath)
        {
            try
            {
                DeleteFile(idxPath);
                DeleteFile(ReplaceIdxByPackExtension(idxPath));
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("There was an error removing the package files. Error: {0}", ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
        }

        static void DeleteFile(string gitFile)
        {
            if (!File.Exists(gitFile))
                return;

            // Resetting the attributes first lets read-only pack files be deleted or moved.
            File.SetAttributes(gitFile, FileAttributes.Normal);
            File.Delete(gitFile);
        }

        static void MovePackageFiles(string idxPath, string debugFolder)
        {
            try
            {
                MoveFile(idxPath, debugFolder);
                MoveFile(ReplaceIdxByPackExtension(idxPath), debugFolder);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("There was an error removing the package files. Error: {0}", ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
        }

        static void MoveFile(string gitFile, string debugFolder)
        {
            if (!File.Exists(gitFile))
                return;

            // An existing file with the same name in the debug folder is left alone, and in that
            // case the source file stays where it is. The folder is created on demand.
            string targetFile = Path.Combine(debugFolder, Path.GetFileName(gitFile));

            if (File.Exists(targetFile))
                return;

            if (!Directory.Exists(debugFolder))
                Directory.CreateDirectory(debugFolder);

            File.SetAttributes(gitFile, FileAttributes.Normal);
            File.Move(gitFile, targetFile);
        }

        /// <summary>
        /// Substitutes the extension textually. For example, "pack-1.idx" becomes "pack-1.pack".
        /// </summary>
        static string ReplaceIdxByPackExtension(string idxPath)
        {
            return idxPath.Replace(".idx", ".pack");
        }

        static ILog mLog = LogManager.GetLogger("Git");

    }
}
