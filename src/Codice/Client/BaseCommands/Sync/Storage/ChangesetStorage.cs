/*
 * Keeps a two-way map between changeset ids and foreign revision strings, plus per-changeset Git
 * commit attributes, in two colon-separated text files in the given folder. Initialize loads the
 * whole mapping file into two dictionaries, so every lookup is served from memory. New mappings go
 * to memory at once but reach the mapping file only when FlushCaches appends them. Callers poll
 * NeedToFlushCaches to decide when to flush. Extended commit data is appended to its own file on
 * each save and is read back by scanning that file.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Foreign;
using Codice.Client.BaseCommands.Sync.Settings.Git;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    /// <summary>
    /// ChangesetStorage writes down a plain text file and
    ///  keeps all the data in memory. This is possible because
    /// the amount of data (file contents) is so low, that
    /// we just make sure that the storage folder is added to
    /// the backup process.
    /// The elements in the file are separated by new lines
    /// chsetId:githash
    /// </summary>
    public class ChangesetStorage : IReadonlyChangesetStorage
    {
        /// <summary>
        /// Filled by SavePushedChangesetMapping when a changeset is already mapped to a different
        /// revision; the live list is returned, not a copy.
        /// </summary>
        internal List<MappingWarning> MappingWarnings
        {
            get { return mMappingWarnings; }
        }

        /// <summary>
        /// A csetsWriteBlock of zero or less falls back to MAX_CSETS_WRITE_BLOCK, so
        /// NeedToFlushCaches always has a positive threshold.
        /// </summary>
        internal ChangesetStorage(string folder, int csetsWriteBlock)
        {
            mFilePath = Path.Combine(folder, STORAGE_FILE);
            mGitCommitPath = Path.Combine(folder, STORAGE_GIT_FILE);
            mCsetsWriteBlock = csetsWriteBlock > 0 ? csetsWriteBlock : MAX_CSETS_WRITE_BLOCK;
        }

        /// <summary>
        /// Call this once, before any lookup or save. The git config is read even when no mapping
        /// file exists, so ReadExtendedGitCommitInfo can still fall back to it. A changeset id
        /// repeated in the file makes CacheMapping throw. A repeated revision keeps the id from its
        /// last line.
        /// </summary>
        internal void Initialize()
        {
            mGitConfig = GitConfigManager.ReadGitConfig();
            if (!File.Exists(mFilePath))
                return;

            using (StreamReader reader = StreamBuilder.BuildStreamReader(mFilePath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string rev;
                    int csetID = ReadLine(line, out rev);
                    if (csetID == -1)
                        continue;

                    CacheMapping(csetID, rev);
                }
            }
        }

        public string GetForeignRevision(long csetId)
        {
            string rev;
            // The long id is cast to int, so ids are looked up by their low 32 bits.
            bool bFound = mCsetForeignCache.TryGetValue((int)csetId, out rev);
            if (bFound)
                return rev;

            return ForeignRevision.NO_REVISION;
        }

        public List<long> GetAllChangesetIdsMapped()
        {
            List<long> result = new List<long>();
            foreach (int csetId in mCsetForeignCache.Keys)
            {
                long longCsetId = csetId;
                result.Add(longCsetId);
            }
            return result;
        }

        /// <summary>
        /// Returns -1 for a revision that has no mapping in memory.
        /// </summary>
        public long GetChangesetId(string rev)
        {
            int csetId;
            bool bFound = mForeignCsetCache.TryGetValue(rev, out csetId);
            if (bFound)
                return csetId;

            return -1;
        }

        internal bool HasChangesetMapping(long csetId)
        {
            return mCsetForeignCache.ContainsKey((int)csetId);
        }

        /// <summary>
        /// Returns the revisions only, without their changeset ids, in the order their lines appear
        /// in the file.
        /// </summary>
        internal List<string> GetAllSortedChangesetMappings()
        {
            List<string> mappings = new List<string>();

            //some mappings may be in memory, so we write them to the file
            FlushCaches();

            //the file is already written sorted and lines are only appended
            if (!File.Exists(mFilePath))
                return mappings;

            using (StreamReader reader = StreamBuilder.BuildStreamReader(mFilePath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string rev;
                    int csetID = ReadLine(line, out rev);
                    if (csetID == -1)
                        continue;

                    mappings.Add(rev);
                }

                return mappings;
            }
        }

        /// <summary>
        /// An unmapped id is saved. The same revision again changes nothing. A different revision
        /// leaves the stored mapping in place and records both revisions in a MappingWarning.
        /// </summary>
        internal void SavePushedChangesetMapping(long csetId, string rev)
        {
            string mappedRev;
            if (!mCsetForeignCache.TryGetValue((int)csetId, out mappedRev))
            {
                SaveChangesetMapping((int)csetId, rev);
                return;
            }

            if (mappedRev == rev)
                return;

            MappingWarning warning = new MappingWarning();
            warning.CsetId = csetId;
            warning.ForeignRev = mappedRev;
            warning.PlasticRev = rev;

            mMappingWarnings.Add(warning);
        }

        /// <summary>
        /// The mapping waits in the pending block until the next flush, but the commit attributes
        /// are appended to the git file at once.
        /// </summary>
        internal void SavePulledChangesetMapping(
            long csetId, GitCommit commit)
        {
            SaveChangesetMapping((int)csetId, commit.Revision);
            SaveGitExtendedCommit(csetId, CommitAttributesParser.ToString(commit));
        }

        /// <summary>
        /// Stored commit attributes take precedence. Without them, only the author mail is filled
        /// from the git config, looked up by author name, with the name and timestamp kept. When
        /// the config has no mail, the result is left untouched.
        /// </summary>
        internal void ReadExtendedGitCommitInfo(
            long csetId, GitCommit result)
        {
            string commitInfo = GetGitExtendedCommit(csetId);
            if (!string.IsNullOrEmpty(commitInfo))
            {
                CommitAttributesParser.Parse(commitInfo, result);
                return;
            }

            string mail = mGitConfig.GetMail(result.AuthorInfo.Name);
            if (mail == null)
                return;

            result.SetAuthorInfo(
                result.AuthorInfo.Name, mail,
                result.AuthorInfo.Timestamp);
        }

        public void SaveGitExtendedCommit(
            long csetId, string data)
        {
            // Opens, appends one "id:data" line and closes the file on every call. Saving the same
            // id twice leaves two lines, and GetGitExtendedCommit returns the first one.
            using (StreamWriter writer = StreamBuilder.BuildAppendedStreamWriter(
                mGitCommitPath))
            {
                writer.WriteLine(string.Format(
                    "{0}{1}{2}",
                    csetId,
                    SEPARATOR,
                    data));
            }
        }

        /// <summary>
        /// The mapping is visible to lookups right away but is written to disk only by
        /// WriteNewEntries. CacheMapping throws for an id already cached, so each id can be saved
        /// once per instance.
        /// </summary>
        public void SaveChangesetMapping(int csetId, string rev)
        {
            CacheMapping(csetId, rev);
            mNewEntriesToWrite[csetId] = rev;
        }

        public string GetGitExtendedCommit(long csetId)
        {
            // Changesets without a mapping return null without reading the file.
            if (!mCsetForeignCache.ContainsKey((int)csetId))
                return null;

            if (!File.Exists(mGitCommitPath))
                return null;

            // The prefix includes the separator, so for id 12 a line starting "123:" does not
            // match.
            string csetIdString = string.Format(
                "{0}{1}",
                csetId, SEPARATOR);

            using (StreamReader reader = StreamBuilder.BuildStreamReader(mGitCommitPath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith(csetIdString))
                        return line.Substring(csetIdString.Length);
                }
                return null;
            }
        }

        /// <summary>
        /// With the default block of 10000, this becomes true once 10000 mappings are pending.
        /// </summary>
        internal bool NeedToFlushCaches()
        {
            return mNewEntriesToWrite.Count >= mCsetsWriteBlock;
        }

        internal void FlushCaches()
        {
            WriteNewEntries();
        }

        /// <summary>
        /// Appends each pending mapping as "id:rev" and then empties the pending set. No file is
        /// opened when nothing is pending.
        /// </summary>
        void WriteNewEntries()
        {
            if (mNewEntriesToWrite.Count == 0)
                return;

            using (StreamWriter reader = StreamBuilder.BuildAppendedStreamWriter(mFilePath))
            {
                foreach (KeyValuePair<int, string> entry in mNewEntriesToWrite)
                    reader.WriteLine(string.Format(
                        "{0}{1}{2}", entry.Key, SEPARATOR, entry.Value));
            }

            mNewEntriesToWrite.Clear();
        }

        /// <summary>
        /// Parses "15:abc" into 15 with rev "abc". Blank lines give -1 and a NO_REVISION rev, and
        /// callers skip them. Any other shape throws, including a revision that itself contains
        /// ':', because it splits into more than two tokens.
        /// </summary>
        int ReadLine(string line, out string rev)
        {
            rev = ForeignRevision.NO_REVISION;

            line = line.Trim();
            if (line == string.Empty)
                return -1;

            string[] tokens = line.Split(
                new char[] { SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length != 2)
                throw WrongFormatExceptionBuilder.BuildException(STORAGE_FILE, line);

            int csetId;
            if (!int.TryParse(tokens[0], out csetId))
                throw WrongFormatExceptionBuilder.BuildException(STORAGE_FILE, line);

            rev = tokens[1];

            return csetId;
        }

        /// <summary>
        /// Add makes a duplicate changeset id throw, while the reverse map uses the indexer, so a
        /// duplicate revision just points to the newer id.
        /// </summary>
        void CacheMapping(int csetId, string rev)
        {
            mCsetForeignCache.Add(csetId, rev);
            mForeignCsetCache[rev] = csetId;
        }

        readonly List<MappingWarning> mMappingWarnings = new List<MappingWarning>();
        readonly Dictionary<int, string> mCsetForeignCache = new Dictionary<int, string>();
        readonly Dictionary<string, int> mForeignCsetCache = new Dictionary<string, int>();

        /// <summary>
        /// Mappings held in memory but not yet appended to the mapping file.
        /// </summary>
        readonly Dictionary<int, string> mNewEntriesToWrite = new Dictionary<int, string>();

        const string STORAGE_GIT_FILE = "git.mapping.conf";
        const string STORAGE_FILE = "cset.mapping.conf";
        const char SEPARATOR = ':';

        string mFilePath;
        string mGitCommitPath;

        GitConfig mGitConfig;

        int mCsetsWriteBlock = MAX_CSETS_WRITE_BLOCK;
        const int MAX_CSETS_WRITE_BLOCK = 10000;
    }

    /// <summary>
    /// Builds the exception thrown for malformed lines in the mapping files, with a localized
    /// message that names the file and the offending line.
    /// </summary>
    static class WrongFormatExceptionBuilder
    {
        internal static System.Exception BuildException(string file, string line)
        {
            return new System.Exception(
                System.String.Format(
                Codice.CM.Common.Localization.GetString("BISYNC_WRONG_FILE_FORMAT"),
                file, line));
        }
    }
}
