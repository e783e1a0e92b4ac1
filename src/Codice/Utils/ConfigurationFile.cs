/*
 * Keeps a sectioned key=value settings file in memory between Load and Save. Load rebuilds every
 * section from the file, Get and Set work on the in-memory copy, and Save writes that copy back.
 * Every public method locks the same dictionary, so calls from different threads do not
 * interleave. ConfigurationSection remembers the order in which keys were first set, and Save
 * writes each section's entries in that order.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Codice.Utils
{
    /// <summary>
    /// A settings file of "key=value" lines, grouped under "[section]" lines; the lines before
    /// the first section header belong to the section "". Other lines are ignored. Keys are
    /// compared as written, and the first '=' splits a line.
    /// </summary>
    public class ConfigurationFile
    {
        public ConfigurationFile(string filePath)
        {
            mFilePath = filePath;
        }

        public void Load()
        {
            lock (mSections)
            {
                // Clearing first makes Load replace, not merge: keys no longer in the file
                // disappear, and any changes made with SetEntryValue and not saved are lost.
                mSections.Clear();
                // The unnamed section always exists after Load, even for an empty file, so
                // header-less lines have a section to go into.
                ConfigurationSection section = GetOrAddSection(string.Empty);

                foreach (string rawLine in File.ReadAllLines(mFilePath))
                {
                    string line = rawLine.Trim();

                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // The name is trimmed, so "[ net ]" gives "net". A repeated header reopens
                        // the same section, and a later value for a key overwrites the earlier
                        // one.
                        section = GetOrAddSection(line.Substring(1, line.Length - 2).Trim());
                        continue;
                    }

                    int separator = line.IndexOf('=');
                    // -1 means there is no '=' and 0 means an empty key such as "=x". Both kinds
                    // of line are skipped, along with blank lines. For "a=b=c", the key is "a" and
                    // the value is "b=c".
                    if (separator <= 0)
                        continue;

                    section.SetEntryValue(
                        line.Substring(0, separator).Trim(),
                        line.Substring(separator + 1).Trim());
                }
            }
        }

        /// <summary>
        /// Writes every section, the unnamed one first, creating the folder if needed.
        /// </summary>
        public void Save()
        {
            lock (mSections)
            {
                StringBuilder content = new StringBuilder();

                ConfigurationSection unnamed;
                // The unnamed section's entries go first, with no header, because Load puts lines
                // that come before any header into "".
                if (mSections.TryGetValue(string.Empty, out unnamed))
                    AppendEntries(content, unnamed);

                foreach (ConfigurationSection section in mSections.Values)
                {
                    // The unnamed section is skipped here so that it is not written a second time
                    // under a "[]" header.
                    if (section.Name == string.Empty)
                        continue;

                    content.AppendLine("[" + section.Name + "]");
                    AppendEntries(content, section);
                }

                string folder = Path.GetDirectoryName(mFilePath);
                // GetDirectoryName gives an empty string for a bare file name, and in that case
                // there is no folder to create.
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);

                File.WriteAllText(mFilePath, content.ToString());
            }
        }

        /// <summary>
        /// Null when the section or the key is missing.
        /// </summary>
        public string GetEntryValue(string section, string key)
        {
            lock (mSections)
            {
                ConfigurationSection result;
                if (!mSections.TryGetValue(section, out result))
                    return null;

                return result.GetEntryValue(key);
            }
        }

        public void SetEntryValue(string section, string key, string value)
        {
            lock (mSections)
            {
                // Creates the section when it is missing. The change stays in memory until Save.
                GetOrAddSection(section).SetEntryValue(key, value);
            }
        }

        /// <summary>
        /// Null when the file has no such section.
        /// </summary>
        public ConfigurationSection GetSection(string section)
        {
            lock (mSections)
            {
                ConfigurationSection result;
                mSections.TryGetValue(section, out result);
                return result;
            }
        }

        static void AppendEntries(StringBuilder content, ConfigurationSection section)
        {
            foreach (KeyValuePair<string, string> entry in section.Entries)
                content.AppendLine(entry.Key + "=" + entry.Value);
        }

        /// <summary>
        /// Does not lock by itself, so callers must already hold the lock on mSections.
        /// </summary>
        ConfigurationSection GetOrAddSection(string name)
        {
            ConfigurationSection result;
            if (mSections.TryGetValue(name, out result))
                return result;

            result = new ConfigurationSection(name);
            mSections.Add(name, result);
            return result;
        }

        readonly string mFilePath;
        readonly Dictionary<string, ConfigurationSection> mSections =
            new Dictionary<string, ConfigurationSection>();
    }

    /// <summary>
    /// The entries of one section of a ConfigurationFile, in file order.
    /// </summary>
    public class ConfigurationSection
    {
        internal ConfigurationSection(string name)
        {
            Name = name;
        }

        public readonly string Name;

        public string GetEntryValue(string key)
        {
            string result;
            mEntries.TryGetValue(key, out result);
            return result;
        }

        internal void SetEntryValue(string key, string value)
        {
            // Only a new key is added to mKeys, so overwriting a key keeps its place. Setting a,
            // b, then a again gives the order a, b.
            if (!mEntries.ContainsKey(key))
                mKeys.Add(key);

            mEntries[key] = value;
        }

        internal IEnumerable<KeyValuePair<string, string>> Entries
        {
            get
            {
                // Entries are produced lazily from mKeys. mKeys and mEntries stay in step because
                // SetEntryValue is the only place that adds to them.
                foreach (string key in mKeys)
                    yield return new KeyValuePair<string, string>(key, mEntries[key]);
            }
        }

        readonly List<string> mKeys = new List<string>();
        readonly Dictionary<string, string> mEntries = new Dictionary<string, string>();
    }
}
