/*
 * Persists exclusive locks to a plain text file, with one instance per organization name created
 * on first Get and kept in a static dictionary. Each line holds the item GUID, SEID data,
 * repository path and workspace name, separated by tabs; lines starting with // are comments.
 * AddLocks appends lines, while SaveLocks rewrites the whole file with a header. Reads and writes
 * on one instance are serialized by its reader/writer lock, which covers this process only.
 * Without an organization id source from Initialize, every organization maps to the file under the
 * server path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class LocksStorage
    {
        internal const string LOCKS_STORAGE_FILE =
            "plastic.currentlocks";

        /// <summary>
        /// Set by Initialize; while null, GetLocksFileStorage returns the server-path file for
        /// every organization.
        /// </summary>
        static IGetOrganizationId mGetOrganizationId;
        string mLocksStorageFile;

        public static void Initialize(IGetOrganizationId getOrganizationId)
        {
            mGetOrganizationId = getOrganizationId;
        }

        ReaderWriterLock mRWLock = new ReaderWriterLock();

        LocksStorage(string locksStorageFile)
        {
            mLocksStorageFile = locksStorageFile;
        }

        public static LocksStorage Get()
        {
            // Instances are keyed by the caller's current organization, and the first Get for an
            // organization fixes its file path.
            string currentOrganization = OrganizationContext.GetCurrentOrganization();

            lock (mSyncLock)
            {
                LocksStorage instance;
                if (!mOrganizationsInstances.TryGetValue(currentOrganization, out instance))
                {
                    instance = new LocksStorage(GetLocksFileStorage(currentOrganization));
                    mOrganizationsInstances[currentOrganization] = instance;
                }

                return instance;
            }
        }

        /// <summary>
        /// Replaces the current organization's instance, so later Get calls in that context use the
        /// given file.
        /// </summary>
        public static void AddTestingLockStorage(string locksStorageFile)
        {
            string currentOrganization = OrganizationContext.GetCurrentOrganization();

            lock (mSyncLock)
            {
                mOrganizationsInstances[currentOrganization] = new LocksStorage(locksStorageFile);
            }
        }

        /// <summary>
        /// Drops all instances; the next Get builds new ones and computes their file paths again.
        /// </summary>
        public static void CleanUp()
        {
            lock (mSyncLock)
            {
                mOrganizationsInstances.Clear();
            }
        }

        public List<LockInfo> ReadLocks()
        {
            // Several reads may run at once, but never while a write holds the same instance.
            mRWLock.AcquireReaderLock(-1);

            try
            {
                return DoReadLocks(mLocksStorageFile);
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        public void AddLocks(IList<LockInfo> locksToAdd)
        {
            mRWLock.AcquireWriterLock(-1);

            try
            {
                DoAddLocks(mLocksStorageFile, locksToAdd);
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        public void SaveLocks(List<LockInfo> locks)
        {
            mRWLock.AcquireWriterLock(-1);

            try
            {
                DoSaveLocks(mLocksStorageFile, locks);
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        internal static List<LockInfo> DoReadLocks(string storageFile)
        {
            List<LockInfo> locks = new List<LockInfo>();

            // A missing file means no locks, not an error.
            if (!File.Exists(storageFile))
                return locks;

            TextReader tr = new StreamReader(storageFile);
            try
            {
                String line = null;

                while ((line = tr.ReadLine()) != null)
                {
                    LockInfo lockItem = ParseLock(storageFile, line);
                    // Comment and malformed lines come back as null and are skipped, so one bad
                    // line does not stop the rest from loading.
                    if (lockItem != null)
                        locks.Add(lockItem);
                }

                return locks;
            }
            finally
            {
                tr.Close();
            }
        }

        internal static void DoSaveLocks(string storageFile, List<LockInfo> locks)
        {
            // Creates the parent folder so the first save into a new organization folder has
            // somewhere to write.
            EnsureDirectoryExists.Create(System.IO.Path.GetDirectoryName(storageFile));

            // false overwrites the file, so the header plus the given locks replace all earlier
            // content.
            StreamWriter sw = new StreamWriter(storageFile, false);

            try
            {
                sw.WriteLine("// list of exclusive checkouts (locks)");
                sw.WriteLine("// GUID SEID path wkname");

                foreach (LockInfo lockInfo in locks)
                {
                    WriteLock(sw, lockInfo);
                }
            }
            finally
            {
                sw.Close();
            }
        }

        internal static void DoAddLocks(string storageFile, IList<LockInfo> locksToAdd)
        {
            EnsureDirectoryExists.Create(System.IO.Path.GetDirectoryName(storageFile));

            // true appends and no header is written; reading does not depend on one.
            StreamWriter sw = new StreamWriter(storageFile, true);

            try
            {
                foreach (LockInfo lockInfo in locksToAdd)
                {
                    WriteLock(sw, lockInfo);
                }
            }
            finally
            {
                sw.Close();
            }
        }

        static LockInfo ParseLock(string storageFile, String line)
        {
            try
            {
                // Comment lines, the header included, yield null without logging.
                if (line.TrimStart().StartsWith("//"))
                    return null;

                // Columns past the fourth are ignored; fewer than four is logged and skipped.
                string[] parts = line.Split('\t');

                if (parts.Length < 4)
                {
                    mLog.ErrorFormat("Error reading {0}. Line {1} is incorrect",
                        storageFile, line);
                    return null;
                }

                // Example: the line GUID, tab, SEID, tab, /src/a.c, tab, wk1 gives a LockItem for
                // that GUID and /src/a.c, wrapped in a LockInfo with that SEID and workspace wk1.
                // A GUID that does not parse throws and is caught below.
                LockItem item = new LockItem(new Guid(parts[0]), parts[2]);
                return new LockInfo(item, parts[1], parts[3]);
            }
            catch (Exception exc)
            {
                mLog.ErrorFormat("Error reading {0}. Line {1} is incorrect. {2}",
                    storageFile, line, exc.Message);
                return null;
            }
        }

        static void WriteLock(StreamWriter sw, LockInfo lockInfo)
        {
            // Field order must match ParseLock: GUID, SEID, path, workspace.
            sw.WriteLine("{0}\t{1}\t{2}\t{3}",
                lockInfo.ItemLock.ItemGuid.ToString(),
                lockInfo.SEIDData,
                lockInfo.ItemLock.CmPath,
                lockInfo.WkName);
        }

        static string GetLocksFileStorage(string organization)
        {
            // An empty organization name also selects the server-path file.
            if (mGetOrganizationId == null || string.IsNullOrEmpty(organization))
                return Path.Combine(ServerPath.Get(), LOCKS_STORAGE_FILE);

            return Cloud.CloudConfigFolder.GetOrganizationFilePath(
                mGetOrganizationId.GetOrganizationId(organization), LOCKS_STORAGE_FILE);
        }

        static readonly object mSyncLock = new object();
        static readonly Dictionary<string, LocksStorage> mOrganizationsInstances =
            new Dictionary<string, LocksStorage>();

        static readonly ILog mLog = LogManager.GetLogger("Lock");
    }
}
