/*
 * Fetches git blobs into temporary files through an IGitPuller and caches the resulting path and
 * size for each blob id, so a repeated request returns the same GitFileData without fetching
 * again. Disposing drops the cache and deletes the temporary files.
 */
using System;
using System.Collections.Generic;

using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    internal class GitCachedDataPuller : IGitCachedDataPuller, IDisposable
    {
        internal GitCachedDataPuller(IGitPuller gitPuller)
        {
            mGitPuller = gitPuller;
        }

        public GitFileData GetFile(string blob)
        {
            GitFileData result;
            if (mCache.TryGetValue(blob, out result))
                return result;

            result = GetFromGitPuller(blob);

            mCache[blob] = result;
            return result;
        }

        GitFileData GetFromGitPuller(string blob)
        {
            string fileFullPath = mTmpFiles.GetTmpFile();

            GitFileData result = new GitFileData()
            {
                Path = fileFullPath,
                Size = mGitPuller.GetFile(blob, fileFullPath),
            };

            return result;
        }

        public void Dispose()
        {
            mCache.Clear();
            mTmpFiles.RemoveTmpFiles();
        }

        readonly IGitPuller mGitPuller;
        readonly Dictionary<string, GitFileData> mCache = new Dictionary<string, GitFileData>();
        readonly TmpFiles mTmpFiles = new TmpFiles();
    }
}
