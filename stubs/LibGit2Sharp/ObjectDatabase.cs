// Stands in for the LibGit2Sharp fork the Git server code was written against: an object database
// opened on a pack (its .idx/.pack pair) or on a repository folder, and the Repository the sync
// code creates. The stock LibGit2Sharp repository does the reading; a pack is opened by placing it
// in a temporary bare repository.
extern alias stock;

using System;
using System.IO;

namespace LibGit2Sharp
{
    public class ObjectDatabase : IDisposable
    {
        /// <summary>
        /// Opens the objects of a pack, given as its base path or its .idx or .pack file, or of a
        /// git repository folder.
        /// </summary>
        public ObjectDatabase(string path)
        {
            if (Directory.Exists(path))
            {
                mRepository = new stock::LibGit2Sharp.Repository(path);
                return;
            }

            string basePath = GetPackBasePath(path);

            mTmpFolder = Path.Combine(Path.GetTempPath(), "odb-" + Guid.NewGuid().ToString("N"));
            stock::LibGit2Sharp.Repository.Init(mTmpFolder, true);

            string packName = Path.GetFileName(basePath);
            if (!packName.StartsWith("pack-"))
                packName = "pack-" + packName;

            string packFolder = Path.Combine(mTmpFolder, "objects", "pack");
            File.Copy(basePath + ".pack", Path.Combine(packFolder, packName + ".pack"));
            File.Copy(basePath + ".idx", Path.Combine(packFolder, packName + ".idx"));

            mRepository = new stock::LibGit2Sharp.Repository(mTmpFolder);
        }

        internal ObjectDatabase(stock::LibGit2Sharp.Repository repository)
        {
            mRepository = repository;
            mbOwnsNothing = true;
        }

        public bool Contains(ObjectId id)
        {
            return mRepository.ObjectDatabase.Contains(id.Stock);
        }

        /// <summary>
        /// Returns null when the object is not in the database or is of another type.
        /// </summary>
        public GitObject Lookup(ObjectId id, GitObjectType type)
        {
            if (id == null || !Contains(id))
                return null;

            return GitObject.Wrap(this, mRepository.Lookup(id.Stock, ToStockType(type)));
        }

        public void Dispose()
        {
            if (mbOwnsNothing)
                return;

            mRepository.Dispose();

            if (mTmpFolder == null)
                return;

            try
            {
                DeleteFolder(mTmpFolder);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        internal static string GetPackBasePath(string path)
        {
            if (path.EndsWith(".idx") || path.EndsWith(".pack"))
                return path.Substring(0, path.LastIndexOf('.'));

            return path;
        }

        static void DeleteFolder(string folder)
        {
            // Git writes its pack and object files read-only.
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);

            Directory.Delete(folder, true);
        }

        static stock::LibGit2Sharp.ObjectType ToStockType(GitObjectType type)
        {
            switch (type)
            {
                case GitObjectType.Commit:
                    return stock::LibGit2Sharp.ObjectType.Commit;
                case GitObjectType.Tree:
                    return stock::LibGit2Sharp.ObjectType.Tree;
                case GitObjectType.Tag:
                    return stock::LibGit2Sharp.ObjectType.Tag;
                default:
                    return stock::LibGit2Sharp.ObjectType.Blob;
            }
        }

        readonly stock::LibGit2Sharp.Repository mRepository;
        readonly string mTmpFolder;
        readonly bool mbOwnsNothing;
    }

    public sealed class RepositoryOptions
    {
    }

    public sealed class RepositoryInformation
    {
        internal RepositoryInformation(stock::LibGit2Sharp.RepositoryInformation info)
        {
            mInfo = info;
        }

        public string Path { get { return mInfo.Path; } }

        public string WorkingDirectory { get { return mInfo.WorkingDirectory; } }

        readonly stock::LibGit2Sharp.RepositoryInformation mInfo;
    }

    public sealed class Repository : IDisposable
    {
        Repository(stock::LibGit2Sharp.Repository repository)
        {
            mRepository = repository;
        }

        public static Repository Init(string path, bool isBare, RepositoryOptions options)
        {
            string gitPath = stock::LibGit2Sharp.Repository.Init(path, isBare);
            return new Repository(new stock::LibGit2Sharp.Repository(gitPath));
        }

        public RepositoryInformation Info
        {
            get { return new RepositoryInformation(mRepository.Info); }
        }

        internal stock::LibGit2Sharp.Repository Stock { get { return mRepository; } }

        public void Dispose()
        {
            mRepository.Dispose();
        }

        readonly stock::LibGit2Sharp.Repository mRepository;
    }
}
