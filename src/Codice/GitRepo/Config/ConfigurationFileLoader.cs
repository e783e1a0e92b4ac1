/*
 * Parses a simple key=value text file into a case-sensitive map from each key to all of its
 * values, kept in file order. Load reads the file line by line and passes each trimmed line to
 * ProcessLine, which skips blank, comment and value-less lines and hands the rest to AddEntry.
 * Callers should check an entry with HasEntryDefined, HasIntEntryDefined or HasBoolEntryDefined
 * before calling the matching getter, because the getters throw on a missing key or an unparsable
 * value.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Codice.GitRepo.Config
{
    /// <summary>
    /// Simple key value .conf file loader.
    /// </summary>
    internal class ConfigurationFileLoader
    {
        /// <summary>
        /// A missing file is not an error: it leaves the map empty, so every Has*EntryDefined check
        /// returns false and callers fall back to their defaults.
        /// </summary>
        internal void Load(string fileName)
        {
            if (!File.Exists(fileName))
                return;

            using (StreamReader reader = new StreamReader(fileName))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    ProcessLine(line.Trim());
                }
            }
        }

        /// <summary>
        /// Returns true only if the key exists and its first value parses as a bool, so "true" or
        /// "False" passes and "yes" does not. This makes a later GetBoolEntryValue call safe.
        /// </summary>
        internal bool HasBoolEntryDefined(string key)
        {
            if (!HasEntryDefined(key))
                return false;

            bool boolVal;
            return bool.TryParse(GetEntryValue(key), out boolVal);
        }

        internal bool HasIntEntryDefined(string key)
        {
            if (!HasEntryDefined(key))
                return false;

            int intVal;
            return int.TryParse(GetEntryValue(key), out intVal);
        }

        internal bool HasEntryDefined(string key)
        {
            if (mEntries == null)
                return false;

            return mEntries.ContainsKey(key);
        }

        internal bool GetBoolEntryValue(string key)
        {
            return bool.Parse(GetEntryValue(key));
        }

        internal int GetIntEntryValue(string key)
        {
            return int.Parse(GetEntryValue(key));
        }

        /// <summary>
        /// Returns only the first value stored for the key. The dictionary indexer throws
        /// KeyNotFoundException if the key is absent.
        /// </summary>
        internal string GetEntryValue(string key)
        {
            return mEntries[key][0];
        }

        internal List<string> GetEntryValues(string key)
        {
            return mEntries[key];
        }

        void ProcessLine(string line)
        {
            if (string.IsNullOrEmpty(line))
                return;

            if (IsComment(line))
                return;

            // Splits at the first '=' only, and the two halves are not trimmed. For example, "a =
            // b=c" gives the key "a " and the value " b=c".
            int position = line.IndexOf(SEPARATOR);

            if (position < 0)
                return;

            string paramName = line.Substring(0, position);
            string paramValue = position < line.Length - 1 ? line.Substring(position + 1) : string.Empty;

            if (string.IsNullOrEmpty(paramValue))
                return;

            AddEntry(paramName, paramValue);
        }

        /// <summary>
        /// A repeated key appends to its existing list. For example, the lines "k=x" and "k=y" give
        /// k the values [x, y].
        /// </summary>
        void AddEntry(string key, string value)
        {
            List<string> currentPairValues;

            if (mEntries.TryGetValue(key, out currentPairValues))
            {
                currentPairValues.Add(value);
                return;
            }

            currentPairValues = new List<string>();
            currentPairValues.Add(value);
            mEntries.Add(key, currentPairValues);
        }

        /// <summary>
        /// A line is a comment if it starts with "//", '[', ';' or '#', so section headers are
        /// ignored. ProcessLine has already rejected empty lines, so reading line[0] is always
        /// safe.
        /// </summary>
        bool IsComment(string line)
        {
            if (line.StartsWith("//"))
                return true;

            char ch = line[0];

            return ch == '[' || ch == ';' || ch == '#';
        }

        const char SEPARATOR = '=';

        Dictionary<string, List<string>> mEntries = new Dictionary<string, List<string>>();
    }
}
