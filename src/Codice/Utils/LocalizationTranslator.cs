/*
 * Loads translated texts for the members of enum T from a text file. The file is
 * "localization/<fileName>.<culture>.txt" in the directory of the assembly returned by
 * Assembly.GetCallingAssembly, and the "en" file is used when the culture file is missing. A line
 * starting with "== " after leading whitespace begins a key, and the lines after it up to the next
 * key line form its value. Entries are stored under the enum's integer value. Translate returns an
 * empty string for any name with no entry, including when no file was found at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

using Codice.LogWrapper;

namespace Codice.Utils
{
    public class LocalizationTranslator<T>
    {
        public static class FromTxt
        {
            public static Dictionary<int, string> GetTranslationsFromFile(string file)
            {
                Dictionary<int, string> translations =
                    new Dictionary<int, string>();

                // A missing file yields an empty table, so every Translate call returns an empty
                // string.
                if (!File.Exists(file))
                    return translations;

                FileStream localizationFileStream =
                    new FileStream(file, FileMode.Open, FileAccess.Read);

                string keyToken = keyStartToken;
                string currentKey = string.Empty;
                try
                {
                    StringBuilder currentValue =
                        new StringBuilder();

                    using (StreamReader stream = new StreamReader(localizationFileStream))
                    {
                        string line = string.Empty;
                        while ((line = stream.ReadLine()) != null)
                        {
                            if(!line.TrimStart().StartsWith(keyToken))
                            {
                                // Value lines keep their leading whitespace and lose trailing
                                // whitespace, and each one ends with a newline.
                                currentValue.AppendLine(line.TrimEnd());
                                continue;
                            }

                            // The previous key's text is stored and the buffer cleared before the
                            // new key starts collecting lines.
                            if (!string.IsNullOrEmpty(currentKey))
                            {
                                AddKey(translations, currentKey, currentValue);
                                currentValue.Length = 0;
                            }

                            currentKey = GetKey(line.TrimStart());
                        }

                        // Stores the last key's text. A file with no key line reaches this point
                        // with an empty key, which Enum.Parse rejects and AddKey logs.
                        AddKey(translations, currentKey, currentValue);
                    }
                }
                finally
                {
                    localizationFileStream.Close();
                }

                return translations;
            }

            /// <summary>
            /// Parses the key as a member name of T, ignoring case, and stores the text with
            /// trailing whitespace removed. An unknown name or a repeated key throws inside the try
            /// and is only logged, so the first occurrence of a key wins.
            /// </summary>
            static void AddKey(
                Dictionary<int, string> translations, string key, StringBuilder currentText)
            {
                try
                {
                    translations.Add(
                        (int)Enum.Parse(typeof(T), key, true),
                        currentText.ToString().TrimEnd());
                }
                catch (Exception ex)
                {
                    LocalizationTranslator<T>.mLog.ErrorFormat("Unable to add localization key: '{0}': {1}", key, ex.Message);
                    LocalizationTranslator<T>.mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
                }
            }

            /// <summary>
            /// Removes three characters from each end. For example, "== Title ==" has length 11,
            /// and Substring(3, 5) gives "Title". Lines shorter than 7 characters give an empty
            /// key.
            /// </summary>
            static string GetKey(string line)
            {
                if (line.Length < 7)
                    return string.Empty;

                return line.Substring(3, line.Length - 6);
            }
        }

        readonly Dictionary<int, string> mTranslations;

        public LocalizationTranslator(string fileName, string culture)
        {
            string localizationFile = GetLocalizationFile(fileName, culture);

            if (!File.Exists(localizationFile))
                localizationFile = GetLocalizationFile(fileName, defaultCulture);

            mTranslations = LocalizationTranslator<T>.FromTxt.GetTranslationsFromFile(localizationFile);
        }

        public string Translate(T name)
        {
            string value;

            // Convert.ToInt32 yields the enum's underlying value, which matches the int cast used
            // when the entries were stored.
            if (!mTranslations.TryGetValue(Convert.ToInt32(name), out value))
                return string.Empty;

            return value;
        }

        static string GetLocalizationFile(string fileName, string culture)
        {
            string assemblyLocation = AssemblyLocation.GetAssemblyDirectory(Assembly.GetCallingAssembly());

            string folder = Path.Combine(assemblyLocation, "localization");
            // For example, fileName "messages" with culture "es" gives
            // "<dir>/localization/messages.es.txt".
            return Path.Combine(folder, string.Format("{0}.{1}.txt", fileName, culture));
        }

        const string defaultCulture = "en";
        const string keyStartToken = "== ";

        static readonly ILog mLog = LogManager.GetLogger("LocalizationTranslator");
    }
}
