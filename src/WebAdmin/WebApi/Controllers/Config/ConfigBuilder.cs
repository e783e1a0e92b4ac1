/*
 * Builds a tree of ConfigEntry nodes from a flat map whose keys are qualified names and whose
 * values are the setting values. Each key is split by QualifiedName into a chain of hierarchical
 * names, and the chain is walked from first to last, with each name nested under the entry made
 * for the one before it. A dictionary keyed by qualified name is shared across all keys, so two
 * keys with a common prefix reuse the same parent entry instead of creating duplicates.
 */
using System.Collections.Generic;

using WebAdmin.WebApi.Controllers.Template;

namespace WebAdmin.WebApi.Controllers.Config
{
    internal static class ConfigBuilder
    {
        /// <summary>
        /// Returns only the top-level entries; deeper entries are reached through each entry's
        /// Items list. An empty input map gives an empty list.
        /// </summary>
        internal static List<ConfigEntry> BuildConfig(
            Dictionary<string, string> configValuesByQualifiedNames)
        {
            List<ConfigEntry> result = new List<ConfigEntry>();
            Dictionary<string, ConfigEntry> configEntriesByQualifiedNames =
                new Dictionary<string, ConfigEntry>();

            foreach (var configEntryWithValue in configValuesByQualifiedNames)
            {
                List<string> herarchicalQualifiedNames =
                    QualifiedName.GetHierarchicalQualifiedNames(configEntryWithValue.Key);

                FillConfigEntryFromNames(
                    herarchicalQualifiedNames,
                    configEntryWithValue.Value,
                    result,
                    configEntriesByQualifiedNames);
            }

            return result;
        }

        /// <summary>
        /// Only the last name in the chain gets the value; every earlier name becomes a container.
        /// For a two-name chain, the first name yields an entry with an empty Items list and the
        /// second yields a value entry added to that list.
        /// </summary>
        private static void FillConfigEntryFromNames(
            List<string> herarchicalQualifiedNames,
            string entryValue,
            List<ConfigEntry> entries,
            Dictionary<string, ConfigEntry> configEntriesByQualifiedNames)
        {
            List<ConfigEntry> currentEntries = entries;

            for (int i = 0; i < herarchicalQualifiedNames.Count; i++)
            {
                string name = herarchicalQualifiedNames[i];
                string value = i == herarchicalQualifiedNames.Count - 1 ?
                    entryValue : null;

                ConfigEntry configEntry = BuildConfigEntry(
                    name, value, currentEntries, configEntriesByQualifiedNames);

                // Moves one level down so that the next name is added under the entry just found
                // or created.
                currentEntries = configEntry.Items;
            }
        }

        /// <summary>
        /// An entry already registered under the same qualified name is returned as is, so a
        /// repeated name reuses that entry, and a value given for it is not applied.
        /// </summary>
        private static ConfigEntry BuildConfigEntry(
            string qualifiedName,
            string entryValue,
            List<ConfigEntry> entries,
            Dictionary<string, ConfigEntry> configEntriesByQualifiedNames)
        {
            if (configEntriesByQualifiedNames.TryGetValue(
                    qualifiedName, out ConfigEntry configEntry))
            {
                return configEntry;
            }

            string name = QualifiedName.GetName(qualifiedName);

            // A null value marks a container entry, which gets a fresh Items list; otherwise a
            // value entry is made and its Items stay null.
            configEntry = entryValue == null ?
                          new ConfigEntry(name, new List<ConfigEntry>()) :
                          new ConfigEntry(name, entryValue);

            entries.Add(configEntry);
            // Registering the entry makes later keys that share this prefix find it in the lookup
            // above instead of adding a second sibling.
            configEntriesByQualifiedNames.Add(qualifiedName, configEntry);

            return configEntry;
        }
    }

    /// <summary>
    /// Either Value or Items is set, depending on the constructor used, and the other field stays
    /// null.
    /// </summary>
    public class ConfigEntry
    {
        public readonly string Name;
        public readonly string Value;
        public readonly List<ConfigEntry> Items;

        public ConfigEntry(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public ConfigEntry(string name, List<ConfigEntry> items)
        {
            Name = name;
            Items = items;
        }
    }
}
