/*
 * Saves a ProxyLeastRecentlyUsed index to a text file and loads it back. Each entry takes one line
 * of the form server|repId|revId|segment|size|lastUse, with the timestamp in round-trip ("o")
 * format. ToDisk replaces the file with the current entries. FromDisk passes each well-formed line
 * to lru.Use and skips malformed ones. Both methods log the elapsed milliseconds, the entry count
 * and the total size in GiB.
 */
using System;
using System.Globalization;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    public static class StoreProxyLeastRecentlyUsed
    {
        public static void ToDisk(
            string path,
            ProxyLeastRecentlyUsed lru)
        {
            mLog.InfoFormat("Save LRU to {0}", path);

            int start = Environment.TickCount;

            if (File.Exists(path))
                File.Delete(path);

            using (StreamWriter sw = new StreamWriter(path))
            {
                foreach (ProxyLeastRecentlyUsed.Entry entry in
                    lru.GetEntries())
                {
                    // The field order here must match the token indexes FromDisk reads, from 0
                    // (server) to 5 (timestamp).
                    sw.WriteLine(
                        entry.Server + '|' +
                        entry.RepId.ToString() + '|' +
                        entry.RevId + '|' +
                        entry.Segment + '|' +
                        entry.SizeInBytes + '|' +
                        entry.LastUtcUse.ToString("o"));
                }
            }

            // Total bytes are divided by 1024 three times to give GiB; for example, 2147483648
            // bytes logs as 2.00.
            mLog.InfoFormat("LRU info saved in {0} ms. {1} entries. " +
                "{2:f2} Gb total in cache",
                Environment.TickCount - start,
                lru.GetEntries().Count,
                ((float)lru.GetTotalSizeInBytes() / 1024f / 1024f / 1024f));
        }

        public static void FromDisk(
            string path,
            ProxyLeastRecentlyUsed lru)
        {
            mLog.InfoFormat("Load LRU info from {0}", path);

            int start = Environment.TickCount;

            try
            {
                // A missing file leaves the LRU unchanged, and the finally block still logs its
                // current counts.
                if (!File.Exists(path))
                    return;

                using (StreamReader sr = new StreamReader(path))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        string[] tokens = line.Split('|');

                        // Lines with fewer than six fields are skipped, and any fields after the
                        // sixth are ignored.
                        if (tokens.Length < 6)
                            continue;

                        string server = tokens[0];
                        RepId repId = RepIdFromString.Get(tokens[1]);
                        
                        // Each failed field check skips only the current line, so one malformed
                        // line does not stop the rest of the file from loading.
                        if (repId.Equals(RepId.Invalid))
                            continue;

                        long revId;
                        if (!long.TryParse(tokens[2], out revId))
                            continue;

                        ulong segment;
                        if (!ulong.TryParse(tokens[3], out segment))
                            continue;

                        ulong sizeInBytes;
                        if (!ulong.TryParse(tokens[4], out sizeInBytes))
                            continue;

                        DateTime lastAccess;
                        // RoundtripKind keeps the DateTimeKind that the "o" format records, so a
                        // UTC timestamp written by ToDisk reloads as UTC.
                        if (!DateTime.TryParse(
                            tokens[5], DateTimeFormatInfo.CurrentInfo,
                            System.Globalization.DateTimeStyles.RoundtripKind,
                            out lastAccess))
                            continue;

                        lru.Use(server, repId, revId, segment, lastAccess,
                            sizeInBytes);
                    }
                }
            }
            finally
            {
                // This runs even when reading throws, so the log shows how many entries were in
                // the LRU at the point of failure.
                mLog.InfoFormat("LRU info loaded in {0} ms. {1} entries. " +
                "{2:f2} Gb total in cache",
                Environment.TickCount - start,
                lru.GetEntries().Count,
                ((float)lru.GetTotalSizeInBytes() / 1024f / 1024f / 1024f));
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Proxy");
    }
}
