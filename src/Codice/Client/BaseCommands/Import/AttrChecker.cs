/*
 * Answers file attribute questions for an import from recorded commit changes, so path checks work
 * without a file system. AddEntry registers each change under its destination path, and any path
 * not registered is taken to be a parent directory. Binary checks use the file extension, or the
 * change's content file from IAddedDataProvider when prediction is requested.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;

using Commit = Codice.Client.BaseCommands.Import.Commit;

namespace Codice.Client.BaseCommands.Import
{
    internal class AttrChecker : ICheckItemAttributes
    {
        internal AttrChecker(IAddedDataProvider dataProvider)
        {
            mDataProvider = dataProvider;
        }

        /// <summary>
        /// Modified changes are keyed by Path, and copies and renames by DstPath. Dictionary.Add
        /// throws if a path is registered twice, and any other change type throws
        /// NotSupportedException.
        /// </summary>
        internal void AddEntry(Commit.Change added)
        {
            if (added is Commit.Modified)
            {
                mAdded.Add(((Commit.Modified)added).Path, added);
                return;
            }

            if (added is ImportCommit.Copied)
            {
                mAdded.Add(((ImportCommit.Copied)added).DstPath, added);
                return;
            }

            if (added is Commit.Renamed)
            {
                mAdded.Add(((Commit.Renamed)added).DstPath, added);
                return;
            }

            throw new System.NotSupportedException(string.Format(
                "Unexpected change type. Change:{0}",
                added.ToString()));
        }

        public char GetDirectorySeparator()
        {
            return '/';
        }

        public bool IsDirectory(string path)
        {
            // Parent directories.
            return !mAdded.ContainsKey(path);
        }

        /// <summary>
        /// Returns -1 for directories, unknown paths and changes that are not Modified; otherwise
        /// returns the Modified change's Chmod value.
        /// </summary>
        public int GetItemFSProtection(string path, bool bIsDir)
        {
            if (bIsDir)
                return -1;

            if (!mAdded.ContainsKey(path))
                return -1; // Parent directories.

            Commit.Change change = mAdded[path];

            if (change is Commit.Modified)
                return (change as Commit.Modified).Chmod;

            return -1;
        }

        /// <summary>
        /// Joins with '/': ("a","b") and ("a/","b") both give "a/b". An empty first part or a
        /// second part starting with '/' returns the second part unchanged.
        /// </summary>
        public string PathCombine(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1) || path2.StartsWith("/"))
                return path2;

            if (string.IsNullOrEmpty(path2) || path1.EndsWith("/"))
                return path1 + path2;

            return path1 + "/" + path2;
        }

        public string GetFileName(string path)
        {
            int index = path.LastIndexOf('/');

            if (index == -1)
                return path;

            return path.Substring(index + 1);
        }

        /// <summary>
        /// Falls back to the extension table when the path is unregistered, no provider was given
        /// or prediction is off. Otherwise the change's content file is inspected.
        /// </summary>
        public bool IsBinary(string path, bool bUseFileTypePredictor)
        {
            Commit.Change added;
            if (!mAdded.TryGetValue(path, out added))
                return IsBinaryPath(path);

            if (mDataProvider == null || !bUseFileTypePredictor)
                return IsBinaryPath(path);

            return IsBinaryContent(path, mDataProvider.GetContentFile(added));
        }

        public bool IsSymlink(string path)
        {
            // Symlinks are not supported.
            return false;
        }

        bool IsBinaryContent(string path, string contentPath)
        {
            return PredictFileIsBinary.CheckWithPrediction(path, contentPath);
        }

        bool IsBinaryPath(string path)
        {
            return PredictFileIsBinary.CheckFromExtension(path);
        }

        internal interface IAddedDataProvider
        {
            string GetContentFile(Commit.Change added);
        }

        Dictionary<string, Commit.Change> mAdded = new Dictionary<string, Commit.Change>();
        IAddedDataProvider mDataProvider;
    }
}
