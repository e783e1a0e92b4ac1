/*
 * Builds one audit line and links it to the previous line by hash. Sign hashes the line text
 * prefixed with the previous hash. It then keeps the same text prefixed with the new hash, and
 * that text is what reaches the file. SimpleLogEntry.IsValid repeats the hash to check a stored
 * line.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.Audit
{
    public class LogEntry
    {
        public LogEntry(
            int level,
            string repository,
            string text,
            SEID seid,
            string machine)
        {
            Level = level;
            Repository = repository;
            // Line breaks are escaped and tabs flattened so each entry stays on one line: a
            // message a, newline, b is stored as a, backslash, n, b.
            Text = text.Replace("\r", "\\r").Replace("\n", "\\n").Replace('\t', ' ');
            User = GetNameFromSeid(seid);
            Machine = machine;
            TimeStamp = DateTime.Now;

            // A fixed en-US culture keeps the timestamp format the same whatever the thread
            // culture is.
            if (mFormatter == null)
                mFormatter = new CultureInfo("en-US");
        }

        string GetEntryString(string hash)
        {
            // Produces 'HASH user (machine) timestamp [repository]: text', with null parts printed
            // as empty text.
            return string.Format("{0} {1} ({2}) {3} [{4}]: {5}",
                hash != null ? hash : "",
                User != null ? User : "",
                Machine != null ? Machine : "",
                TimeStamp.ToString(mFormatter),
                Repository != null ? Repository : "",
                Text != null ? Text : ""
                );
        }

        static string GetNameFromSeid(SEID seid)
        {
            return seid.Data;
        }

        public void Sign(string previousHash)
        {
            PreviousHash = previousHash;
            // The hash covers the previous hash, so changing any earlier line breaks every later
            // link.
            Hash = GetHashForString(GetEntryString(PreviousHash));
            HashedEntry = GetEntryString(Hash);
        }

        public static string GetHashForString(string target)
        {
            byte[] data = Encoding.UTF8.GetBytes(target);
            byte[] hash;

            // One hasher object is shared, so ComputeHash runs under the lock. The Base64 result
            // is 44 characters for SHA-256 and 28 for SHA-1.
            lock (mHasherLock)
            {
                if (mHasher == null)
                    mHasher = GetHashAlgorithm();

                hash = mHasher.ComputeHash(data);
            }

            return Convert.ToBase64String(hash);
        }

        static HashAlgorithm GetHashAlgorithm()
        {
            // If FIPS is enabled, the SHA256Managed fails with 
            // "This implementation is not part of the Windows Platform FIPS validated
            // cryptographic algorithm implementation"
            // Use SHA-1 instead to make FIPS happy.
            if (ServerConf.Get().IsFIPSCompliant())
                return new SHA1CryptoServiceProvider();

            // The algorithm is picked once per process, so a file written under one setting only
            // validates under the same setting.
            return new SHA256Managed();
        }

        static CultureInfo mFormatter;
        static HashAlgorithm mHasher;
        static readonly object mHasherLock = new object();

        public int Level;
        string Repository;
        string User;
        public string Machine;
        public string Text;

        public DateTime TimeStamp;

        public string PreviousHash;
        public string Hash;
        public string HashedEntry;
    }
}
