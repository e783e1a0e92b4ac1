/*
 * Fills a least-recently-used index by walking a cache tree of server folders, optional protocol
 * folders, repository folders named by id, and revision files. A marker file in the root records
 * when the last walk finished, and a walk is skipped if that record is more recent than the given
 * gap. Every file found is registered with its size and the earliest possible use time.
 */
using System;
using System.IO;
using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    public static class BuildLeastRecentlyUsedFromDisk
    {
        public static void Build(
            ProxyLeastRecentlyUsed lru,
            string path,
            TimeSpan minElapsedTimeSincePreviousRebuild)
        {
            int time = Environment.TickCount;

            mLog.InfoFormat("Walking the disk to build the LRU (least recently used). {0}", path);

            DateTime timeOfPreviousRun =
                LastRun.Get(Path.Combine(path, LAST_RUN_FILE_NAME));

            // Times are local and the marker holds whole minutes only. A missing or unparsable
            // marker yields DateTime.MinValue, so the walk runs.
            if (DateTime.Now - timeOfPreviousRun < minElapsedTimeSincePreviousRebuild)
            {
                mLog.InfoFormat("Last LRU rebuild from disk happened less than {0}. Skipping. {1}",
                    minElapsedTimeSincePreviousRebuild, timeOfPreviousRun);
                return;
            }

            string[] servers = Directory.GetDirectories(path);

            foreach (string server in servers)
            {
                WalkServer(lru, string.Empty, server);
            }

            mLog.InfoFormat("Disk walk completed in {0} ms. {1:f2} Gb in total ({2} entries)",
                Environment.TickCount - time,
                (float)lru.GetTotalSizeInBytes() / KB / KB / KB,
                lru.GetEntries().Count);

            LastRun.Save(Path.Combine(path, LAST_RUN_FILE_NAME), DateTime.Now);
        }

        static void WalkServer(ProxyLeastRecentlyUsed lru, string protocol, string path)
        {
            string[] repositories = Directory.GetDirectories(path);

            foreach (string repo in repositories)
            {
                // A folder name that does not parse as a repository id is treated as a server
                // folder inside a protocol folder; the recursion passes the current folder's name
                // as the protocol.
                RepId repId = RepIdFromString.Get(Path.GetFileName(repo));

                if (repId.Equals(RepId.Invalid))
                {
                    WalkServer(lru, Path.GetFileName(path), repo);
                    continue;
                }

                string server = ConvertToServer(protocol, Path.GetFileName(path));

                // A protocol name with no dash or colon yields null, and the repositories under it
                // are skipped.
                if (string.IsNullOrEmpty(server))
                    continue;

                WalkRepo(lru, server, repId, repo);
            }
        }

        static void WalkRepo(ProxyLeastRecentlyUsed lru, string server, RepId repId, string path)
        {
            string[] dirs = Directory.GetDirectories(path);

            foreach (string dir in dirs)
            {
                WalkFiles(
                    lru, server, repId, Path.GetFileName(dir), dir);
            }
        }

        static void WalkFiles(
            ProxyLeastRecentlyUsed lru,
            string server,
            RepId repId,
            string dirname,
            string path)
        {
            string[] files = Directory.GetFiles(path);

            foreach (string file in files)
            {
                string name = Path.GetFileName(file);

                // A file is counted only if its name begins with its folder's name and a revision
                // id and segment parse from that name.
                if (!name.StartsWith(dirname))
                    continue;

                uint revId;
                uint segment;
                if (!RevIdAndSegmentFromString.TryGet(name, out revId, out segment))
                    continue;

                // DateTime.MinValue is passed as the use time; a file whose size cannot be read is
                // registered with size zero.
                lru.Use(server, repId, revId, segment, DateTime.MinValue, SafeGetSize(file));
            }
        }

        static ulong SafeGetSize(string path)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(path);
                return (ulong)fileInfo.Length;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Exposes the private parsing and server-name helpers to tests.
        /// </summary>
        public static bool TestExtractRevIdAndSegment(string name, out uint revId, out uint segment)
        {
            return RevIdAndSegmentFromString.TryGet(name, out revId, out segment);
        }

        public static string TestConvertToServer(string protocol, string server)
        {
            return ConvertToServer(protocol, server);
        }

        static string ConvertToServer(string protocol, string server)
        {
            if (!string.IsNullOrEmpty(protocol))
            {
                protocol = protocol.Replace('-', ':');

                if (protocol.IndexOf(':') < 0)
                    return null;
            }

            server = server.Replace('-', ':').Replace('#', '@');

            if (!string.IsNullOrEmpty(protocol))
                return protocol + "//" + server;

            return server;
        }

        static class LastRun
        {
            internal static DateTime Get(string path)
            {
                if (!File.Exists(path))
                    return DateTime.MinValue;

                DateTime lastRun;
                if (DateTime.TryParse(File.ReadAllText(path), out lastRun))
                    return lastRun;

                return DateTime.MinValue;
            }

            internal static void Save(string path, DateTime now)
            {
                // Seconds are dropped, so the time read back by Get is the start of the saved
                // minute.
                File.WriteAllText(path, now.ToString("yyyy-MM-dd HH:mm"));
            }
        }

        const string LAST_RUN_FILE_NAME = "proxy-last-cache-walk.dat";

        const float KB = 1024f;

        static readonly ILog mLog = LogManager.GetLogger("LRU");
    }
}
