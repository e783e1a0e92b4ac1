/*
 * Keeps a process-wide cache of ConfigurationFile objects, keyed by the file name exactly as
 * passed. On first use a file is loaded from the application folder, then from the user config
 * folder. If neither has it, an unloaded object pointing into the user config folder is created.
 * Typed getters parse the string entry. The overloads without a default return the type's MinValue
 * when the entry is missing or unparseable, so a stored MinValue cannot be told apart from a
 * missing one. Writes change only the cached object until Save or SaveAll runs. Keys given without
 * a section use the empty section name.
 */
using System.Collections.Generic;
using System.IO;

namespace Codice.Utils
{
    public class ConfigurationManager
    {
        public static int GetInt(
            string configFile,
            string configKey,
            int defaultValue)
        {
            int result = GetInt(configFile, configKey);

            // A stored value of exactly int.MinValue is also replaced by the default, because it
            // is the "not found" sentinel.
            if (result == int.MinValue)
                return defaultValue;

            return result;
        }

        public static int GetInt(
            string configFile,
            string configKey)
        {
            string entryValue = GetEntry(configFile, configKey);

            int result;
            // A missing entry arrives as null, and TryParse fails on null, so the sentinel is
            // returned.
            if (int.TryParse(entryValue, out result))
                return result;

            return int.MinValue;
        }

        public static long GetLong(
            string configFile,
            string configKey,
            long defaultValue)
        {
            long result = GetLong(configFile, configKey);

            if (result == long.MinValue)
                return defaultValue;

            return result;
        }

        public static long GetLong(
            string configFile,
            string configKey)
        {
            string entryValue = GetEntry(configFile, configKey);

            long result;
            if (long.TryParse(entryValue, out result))
                return result;

            return long.MinValue;
        }

        public static float GetFloat(
            string configFile,
            string configKey,
            float defaultValue)
        {
            float result = GetFloat(configFile, configKey);

            if (result == float.MinValue)
                return defaultValue;

            return result;
        }

        public static float GetFloat(
            string configFile,
            string configKey)
        {
            string entryValue = GetEntry(configFile, configKey);

            float result;
            // float.TryParse and double.TryParse use the current culture, so "1.5" parses only
            // where '.' is the decimal separator.
            if (float.TryParse(entryValue, out result))
                return result;

            return float.MinValue;
        }

        public static double GetDouble(
            string configFile,
            string configKey,
            double defaultValue)
        {
            double result = GetDouble(configFile, configKey);

            if (result == double.MinValue)
                return defaultValue;

            return result;
        }

        public static double GetDouble(
            string configFile,
            string configKey)
        {
            string entryValue = GetEntry(configFile, configKey);

            double result;
            if (double.TryParse(entryValue, out result))
                return result;

            return double.MinValue;
        }

        public static bool GetBool(
            string configFile,
            string configKey)
        {
            return GetBool(configFile, configKey, false);
        }

        public static bool GetBool(
            string configFile,
            string configKey,
            bool defaultValue)
        {
            string entryValue = GetEntry(configFile, configKey);

            bool result;
            // bool.TryParse accepts only "true" or "false" in any letter case. For example, "yes"
            // or "1" gives defaultValue.
            if (bool.TryParse(entryValue, out result))
                return result;

            return defaultValue;
        }

        public static bool HasEntryDefined(
            string configFile,
            string configKey)
        {
            string val = GetEntry(
                configFile, EMPTY_SECTION, configKey);

            // An entry that exists but is empty counts as not defined.
            return !string.IsNullOrEmpty(val);
        }

        public static string GetEntry(
            string configFile,
            string configKey)
        {
            return GetEntry(configFile, EMPTY_SECTION, configKey);
        }

        public static string GetEntry(
            string configFile,
            string configSection,
            string configKey)
        {
            ConfigurationFile configFileObj = GetConfigFile(configFile);

            if (configFileObj == null)
                return null;

            return configFileObj.GetEntryValue(
                configSection, configKey);
        }

        public static void SetEntry(
            string configFile,
            string configKey,
            string val)
        {
            SetEntry(configFile, EMPTY_SECTION, configKey, val);
        }

        public static void SetEntry(
            string configFile,
            string configSection,
            string configKey,
            string val)
        {
            // This changes the in-memory copy only. Call Save or SaveAll to persist it.
            var configFileObj = GetConfigFile(configFile);

            if (configFileObj == null)
                return;

            configFileObj.SetEntryValue(
                configSection, configKey, val);
        }

        public static ConfigurationSection GetSection(
            string configFile,
            string configSection)
        {
            ConfigurationFile configFileObj = GetConfigFile(configFile);

            if (configFileObj == null)
                return null;

            return configFileObj.GetSection(configSection);
        }

        public static void SaveAll()
        {
            // The cache lock is held while every file saves, so other lookups wait until all saves
            // finish.
            lock (mConfigFiles)
            {
                foreach (ConfigurationFile configFile in mConfigFiles.Values)
                    configFile.Save();
            }
        }

        public static void Save(string configFile)
        {
            ConfigurationFile configFileObj = GetConfigFile(configFile);

            if (configFileObj == null)
                return;

            configFileObj.Save();
        }

        public static void ReloadFile(string configFile)
        {
            lock (mConfigFiles)
            {
                // Replaces the cached object with a fresh search and load. Later lookups see the
                // reloaded file, but objects fetched earlier are not updated.
                mConfigFiles[configFile] = LoadConfigFile(configFile);
            }
        }

        public static void SetEmptyConfigFile(string configFile)
        {
            lock (mConfigFiles)
            {
                // Load is not called, so the entry starts with no values read from disk.
                mConfigFiles[configFile] = new ConfigurationFile(configFile);
            }
        }

        public static void ResetConfigFileForTesting(string configFile)
        {
            // Cleans this part for next test
            lock (mConfigFiles)
            {
                // The next lookup of this name runs the full search and load again.
                mConfigFiles.Remove(configFile);
            }
        }

        static ConfigurationFile GetConfigFile(string configFile)
        {
            ConfigurationFile configFileResult;

            // The lookup and the load share one lock, so two threads cannot both miss and then
            // call Add for the same key, which would throw on the duplicate.
            lock (mConfigFiles)
            {
                if (mConfigFiles.TryGetValue(
                    configFile, out configFileResult))
                    return configFileResult;

                configFileResult = LoadConfigFile(configFile);

                mConfigFiles.Add(
                    configFile, configFileResult);
            }

            return configFileResult;
        }

        static ConfigurationFile LoadConfigFile(string configFile)
        {
            string appFolder = ApplicationLocation.GetAppPath();

            ConfigurationFile ret = TryLoadOn(appFolder, configFile);

            if (ret != null)
                return ret;

            // UserConfigFolder.GetFolder also creates the folder if it is absent.
            string configSavingFolder = UserConfigFolder.GetFolder();

            ret = TryLoadOn(configSavingFolder, configFile);

            if (ret != null)
                return ret;

            // Neither location had the file, so a new object is returned without Load, with its
            // path in the user config folder.
            return new ConfigurationFile(
                Path.Combine(configSavingFolder, configFile));
        }

        static ConfigurationFile TryLoadOn(
            string path,
            string configFile)
        {
            string filePath = Path.Combine(path, configFile);

            // A missing file gives null so that the caller can try the next location.
            if (!File.Exists(filePath))
                return null;

            var result = new ConfigurationFile(filePath);

            result.Load();
            return result;
        }

        const string EMPTY_SECTION = "";

        /// <summary>
        /// The dictionary uses the default comparer, so keys are matched ordinally and
        /// case-sensitively. "a.conf" and a full path to it are separate entries.
        /// </summary>
        static Dictionary<string, ConfigurationFile> mConfigFiles =
            new Dictionary<string, ConfigurationFile>();
    }
}
