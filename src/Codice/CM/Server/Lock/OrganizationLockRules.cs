/*
 * Reads and writes a text file that maps repository names, or "*" for all, to a lock server and a
 * block of rule lines. A line starting with "rep:" opens a section, with an optional "lockserver:"
 * part. Following lines up to the next "rep:" line form that section's rule text. Lookup tries the
 * exact repository name, then "*".
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.CM.Common;

namespace Codice.CM.Server.Lock
{
    public class OrganizationLockRules
    {
        readonly Dictionary<string, LockRule> mRepositoriesLockInfos;

        const string REP_PREFIX = "rep:";
        const string LOCKSERVER_PREFIX = "lockserver:";

        const string DEPRECATED_REQUIRE_HEAD = "requirehead";

        public const string ALL_REPOS = "*";

        public static OrganizationLockRules Build(string lockConfigPath)
        {
            return new OrganizationLockRules(ParseLockConfigFile(lockConfigPath));
        }

        /// <summary>
        /// FileMode.Create overwrites the whole file. Each entry is written as a header line
        /// followed by its rule text as is.
        /// </summary>
        public static void Save(Dictionary<string, LockRule> lockRules, string lockConfigPath)
        {
            using (Stream stream = CreateFileStreamWriter(lockConfigPath))
            using (TextWriter tw = new StreamWriter(stream))
            {
                foreach (string rep in lockRules.Keys)
                {
                    LockRule rule = lockRules[rep];
                    tw.WriteLine(string.Format("{0} {1} {2} {3}", REP_PREFIX, rep, LOCKSERVER_PREFIX, rule.LockServer));
                    tw.WriteLine(rule.Rules);
                }
            }
        }

        public static Dictionary<string, LockRule> ParseLockConfigFile(string lockConfigPath)
        {
            Dictionary<string, LockRule> result = new Dictionary<string, LockRule>();
            if (!File.Exists(lockConfigPath))
                return result;

            StringBuilder rule = null;

            bool bCanWrite = false;
            string reposToAdd = string.Empty;
            string lockServer = string.Empty;

            using (Stream stream = CreateFileStreamReader(lockConfigPath))
            using (TextReader tr = new StreamReader(stream))
            {
                string line;

                while ((line = tr.ReadLine()) != null)
                {
                    line = line.Trim();

                    // Comments and blank lines are skipped everywhere, including inside a rule
                    // block, so they never reach the rule text.
                    if (line.StartsWith("//") || line == string.Empty)
                        continue;

                    bool bRepLine = IsRepositoryRule(line);

                    // Lines before the first "rep:" header are dropped.
                    if (!bRepLine && !bCanWrite)
                        continue;

                    if (!bRepLine)
                    {
                        rule.AppendLine(line);
                        continue;
                    }

                    // The previous section is stored when the next header begins.
                    if (bCanWrite)
                        AddRepositoryRule(reposToAdd, lockServer, rule, result);

                    reposToAdd = ParseRepositoryRule(line, out lockServer);

                    rule = new StringBuilder();

                    bCanWrite = true;
                }

                // A file with no header at all yields an empty map.
                if (!bCanWrite)
                    return result;

                // The last section has no following header, so it is stored after the loop.
                AddRepositoryRule(reposToAdd, lockServer, rule, result);
                return result;
            }
        }

        /// <summary>
        /// An exact name wins over "*". Returns null when neither exists.
        /// </summary>
        public LockRule GetRepositoryRule(string repname)
        {
            LockRule result;

            if (mRepositoriesLockInfos.TryGetValue(repname, out result))
                return result;

            if (mRepositoriesLockInfos.TryGetValue(ALL_REPOS, out result))
                return result;

            return null;
        }

        public IEnumerable<string> GetRepositories()
        {
            return mRepositoriesLockInfos.Keys;
        }

        OrganizationLockRules(Dictionary<string, LockRule> lockRules)
        {
            mRepositoriesLockInfos = lockRules;
        }

        static bool IsRepositoryRule(string line)
        {
            return line.StartsWith(REP_PREFIX);
        }

        /// <summary>
        /// Example: "rep: default lockserver: srv:8087" gives "default" with lock server
        /// "srv:8087". "rep: default" gives "default" with an empty server. "rep: * requirehead" is
        /// first cut to "rep: * " and gives "*".
        /// </summary>
        static string ParseRepositoryRule(string line, out string lockServer)
        {
            line = RemoveRequireHeadIfExists(line);

            int idx = line.IndexOf(LOCKSERVER_PREFIX);

            if (idx == -1)
            {
                lockServer = string.Empty;
                return line.Substring(REP_PREFIX.Length).Trim();
            }

            lockServer = line.Substring(idx + LOCKSERVER_PREFIX.Length).Trim();

            return line.Substring(REP_PREFIX.Length, idx - REP_PREFIX.Length).Trim();
        }

        static string RemoveRequireHeadIfExists(string line)
        {
            // Matched case-insensitively, and only at the end of the line.
            if (!line.EndsWith(DEPRECATED_REQUIRE_HEAD, System.StringComparison.OrdinalIgnoreCase))
                return line;

            return line.Substring(0, line.Length - DEPRECATED_REQUIRE_HEAD.Length);
        }

        static void AddRepositoryRule(
            string repName,
            string lockServer,
            StringBuilder rule,
            Dictionary<string, LockRule> result)
        {
            LockRule organizationRepRule = new LockRule(lockServer, rule.ToString());
            // Dictionary.Add throws ArgumentException if the file names the same repository twice.
            result.Add(repName, organizationRepRule);
        }

        static FileStream CreateFileStreamReader(string lockConfigPath)
        {
            // FileShare.ReadWrite lets other handles keep reading or writing the file while it is
            // parsed.
            return new FileStream(
                lockConfigPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        static FileStream CreateFileStreamWriter(string lockConfigPath)
        {
            return new FileStream(
                lockConfigPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
        }
    }
}
