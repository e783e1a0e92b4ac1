/*
 * Persists each repository's recently used changeset ids to a file named by the configuration and
 * restores them at load time. Save is run periodically by the activity scheduler once the
 * constructor registers the storer, and it overwrites the file with one line per repository. Load
 * reads either the older multi-line format or the newer one-line format, seeds the per-repository
 * caches, and then requests the tree of each listed changeset inside a server transaction, up to a
 * configured count per repository. An empty storage setting disables both saving and loading.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.Data.TreeReader
{
    public class LastUsedCsetStorer : IScheduledActivity
    {
        internal LastUsedCsetStorer(ConnectionConfig config)
        {
            mConfig = config;

            ActivityScheduler.Get().RegisterActivity(
                this, WRITE_TO_DISK_FREQUENCY, "Store last used cset");
        }

        internal void Load(IDataQuery dataQuery)
        {
            Dictionary<RepId, IList<long>> csetsByRep = LoadLastUsedChangesetsFromDisk();

            if (csetsByRep.Count == 0)
                return;

            // Caches are seeded before trees are requested, and each seed still honours the
            // enabled flag and the size limit.
            FillCaches(mConfig, csetsByRep);

            LastUsedTreesLoader loader = new LastUsedTreesLoader(
                csetsByRep, mConfig, dataQuery);

            // Tree loading runs through ExecuteServerTransactedCall, which calls loader.LoadTrees.
            ExecuteServerTransactedCall.Run(
                new ExecuteServerTransactedCall.TransactedDelegate(loader.LoadTrees));
        }

        internal void Save()
        {
            string file = GetStorageFile(mConfig);

            // An unset storage setting means nothing is written.
            if (string.IsNullOrEmpty(file))
                return;

            Dictionary<RepId, IList<long>> csetsByRep = GetCachedInfo();

            SaveLastUsedChangesetsToDisk(file, csetsByRep);
        }

        void IScheduledActivity.Execute()
        {
            Save();
        }

        public static Dictionary<RepId, IList<long>> LoadOldFormat(
            StreamReader reader, string line)
        {
            Dictionary<RepId, IList<long>> result = new Dictionary<RepId, IList<long>>();

            // Old format: a repository id line, then one changeset id per line until
            // REPOSITORY_SEPARATOR, after which the loop's ReadLine picks up the next repository
            // id.
            for (; line != null; line = reader.ReadLine())
            {
                RepId repId = RepIdFromString(line);
                List<long> csets = new List<long>();

                line = reader.ReadLine();

                for (; line != null && line != REPOSITORY_SEPARATOR; line = reader.ReadLine())
                    csets.Add(Convert.ToInt64(line));

                result.Add(repId, csets);
            }

            return result;
        }

        public static Dictionary<RepId, IList<long>> LoadNewFormat(
            StreamReader reader, string line)
        {
            Dictionary<RepId, IList<long>> result = new Dictionary<RepId, IList<long>>();

            for (; line != null; line = reader.ReadLine())
            {
                // New format, as SaveLastUsedChangesetsToDisk writes it: "rep: 5 10 12" splits
                // into ["rep:", "5", "10", "12"], so index 1 is the repository and ids start at
                // index 2.
                string[] fields = line.Split(' ');

                if (fields == null || fields.Length == 0)
                    return result;

                RepId repId = RepIdFromString(fields[1]);
                List<long> csets = new List<long>();

                for (int i = 2; i < fields.Length; i++)
                    csets.Add(Convert.ToInt64(fields[i]));

                result.Add(repId, csets);
            }

            return result;
        }

        static RepId RepIdFromString(string repIdStr)
        {
            // "3" builds a one-part RepId and "3_7" a two-part one; empty pieces are dropped, so
            // "3_" counts as a single part.
            string[] parts = repIdStr.Split(
                new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 1)
                return new RepId(Convert.ToUInt32(parts[0]));

            return new RepId(Convert.ToUInt32(parts[0]), Convert.ToUInt32(parts[1]));
        }

        public static bool HasFileOldFomat(string line)
        {
            try
            {
                // An old-format file starts with a bare number; for an empty file the line is
                // null, Convert.ToInt64(null) returns 0, and LoadOldFormat then returns an empty
                // map.
                Convert.ToInt64(line);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        string GetStorageFile(ConnectionConfig config)
        {
            return config.ConfigParams.GetLastUsedCsets();
        }

        Dictionary<RepId, IList<long>> GetCachedInfo()
        {
            Dictionary<RepId, IList<long>> result = new Dictionary<RepId, IList<long>>();

            IList<IBaseCache> caches = LastUsedCsetCacheFactory.GetAll();

            // Each cache from the factory's range is cast to LastUsedCsetCache; repositories with
            // no tracked changesets are left out of the file.
            foreach (LastUsedCsetCache cache in caches)
            {
                IList<long> csets = cache.GetLastUsedChangesets();

                if (csets.Count == 0)
                    continue;

                result.Add(cache.RepositoryId, csets);
            }

            return result;
        }

        void FillCaches(ConnectionConfig config, Dictionary<RepId, IList<long>> csetsByRep)
        {
            foreach (KeyValuePair<RepId, IList<long>> pair in csetsByRep)
            {
                LastUsedCsetCache cache =
                    LastUsedCsetCacheFactory.GetLastUsedCsetCache(config, pair.Key);

                foreach (long csetId in pair.Value)
                    cache.UpdateLastUsedCset(config, csetId);
            }
        }

        void SaveLastUsedChangesetsToDisk(
            string file, Dictionary<RepId, IList<long>> csetsByRep)
        {
            // The file is overwritten, not appended to, so it always reflects the caches' current
            // contents.
            using (StreamWriter writer = new StreamWriter(file, false))
            {
                foreach (KeyValuePair<RepId, IList<long>> pair in csetsByRep)
                {
                    writer.Write(string.Format("rep: {0}", pair.Key));

                    foreach (long csetId in pair.Value)
                        writer.Write(string.Format(" {0}", csetId));

                    writer.WriteLine();
                }
            }
        }

        Dictionary<RepId, IList<long>> LoadLastUsedChangesetsFromDisk()
        {
            string file = GetStorageFile(mConfig);

            // File.Exists returns false for a missing file or an empty setting, so both give an
            // empty map.
            if (!File.Exists(file))
                return new Dictionary<RepId, IList<long>>();

            using (StreamReader reader = new StreamReader(file))
            {
                string line = reader.ReadLine();

                if (HasFileOldFomat(line))
                    return LoadOldFormat(reader, line);

                return LoadNewFormat(reader, line);
            }
        }

        class LastUsedTreesLoader
        {
            internal LastUsedTreesLoader(
                Dictionary<RepId, IList<long>> csetsByRep,
                ConnectionConfig config,
                IDataQuery dataQuery)
            {
                mCsetsByRep = csetsByRep;
                mConfig = config;
                mDataQuery = dataQuery;
            }

            internal void LoadTrees()
            {
                int ini = Environment.TickCount;

                mLog.Debug("Starting the loading of trees");

                foreach (KeyValuePair<RepId, IList<long>> pair in mCsetsByRep)
                {
                    mLog.DebugFormat("Loading Trees for Repository {0}", pair.Key);

                    int csetsLoaded = 0;

                    foreach (long csetId in pair.Value)
                    {
                        // The counter is per repository, so reaching the limit only stops the
                        // loading of this repository.
                        if (IsLastUsedCsetsLoadReached(mConfig, csetsLoaded++))
                            break;

                        mLog.DebugFormat(
                            "Loading Repository {0}, Changeset {1} Tree",
                            pair.Key, csetId);

                        // The returned tree is discarded; the call is made only for its side
                        // effects.
                        mDataQuery.GetChangesetTree(pair.Key, csetId, false, "/");

                        mLog.DebugFormat(
                            "Loading Repository {0}, Changeset {1} Tree finished!",
                            pair.Key, csetId);
                    }

                    mLog.DebugFormat(
                        "Loading Trees for Repository {0} finished!", pair.Key);
                }

                mLog.DebugFormat(
                    "The loading of trees finished! {0} ms",
                    Environment.TickCount - ini);
            }

            bool IsLastUsedCsetsLoadReached(ConnectionConfig config, int csetsLoaded)
            {
                // csetsLoaded is post-incremented by the caller, so with a limit of 3 the checks
                // see 0, 1 and 2 and load three changesets, then stop at 3.
                return csetsLoaded >= GetLastUsedCsetsLoad(config);
            }

            int GetLastUsedCsetsLoad(ConnectionConfig config)
            {
                // The limit is cached in a static field after the first enabled read and kept for
                // the life of the process; a disabled config returns 0 without caching it.
                if (mLastUsedCsetsLoad != -1)
                    return mLastUsedCsetsLoad;

                if (!IsEnabled(config))
                    return 0;

                mLastUsedCsetsLoad = config.ConfigParams.GetLastUsedCsetsLoad();
                return mLastUsedCsetsLoad;
            }

            bool IsEnabled(ConnectionConfig config)
            {
                return !string.IsNullOrEmpty(config.ConfigParams.GetLastUsedCsets());
            }

            Dictionary<RepId, IList<long>> mCsetsByRep;
            IDataQuery mDataQuery;
            ConnectionConfig mConfig;
        }

        ConnectionConfig mConfig;

        int WRITE_TO_DISK_FREQUENCY = 600000;

        const string REPOSITORY_SEPARATOR = "#REPOSITORY#";

        /// <summary>
        /// -1 marks the limit as not read yet; being static, it is shared by every loader.
        /// </summary>
        static int mLastUsedCsetsLoad = -1;

        static readonly ILog mLog = LogManager.GetLogger("LastUsedCsetStorer");
    }
}
