/*
 * Stores lists of config entries as indented JSON files under the server storage folder, one file
 * per seid. Save writes the entry tree through the recursive WriteEntries and puts a fixed comment
 * block in front of the JSON. Load parses the file back with JsonConfig.ReadJsonObject.
 * GetFilePath builds the path that both use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.CM.Server;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using WebAdmin.WebApi.Controllers.Config;
using WebAdmin.WebApi.Controllers.ConfigUi;

namespace WebAdmin.WebApi.Controllers.Profile
{
    public static class UserProfileStorage
    {
        public const string FileDescriptionComment = @"/*
This file contains the user profile information. The format of the file is standard json.

Example:

{
  ""email"": ""someuser@mail.example"",
  ""slack"": {
    ""username"": ""someuser"",
    ""notifications"": {
      ""on_build_failed"": ""true"",
      ""on_tests_failed"": ""false""
    }
  }
}

*/
";

        public static void Save(List<ConfigEntry> entries, string filePath)
        {
            // Creates the parent folder first, such as the profiles folder on a first save, so
            // File.WriteAllText does not fail on a missing directory.
            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            }

            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                writer.Formatting = Formatting.Indented;
                WriteEntries(entries, writer);
            }

            // Overwrites any existing file; JObject.Parse in Load ignores the leading comment
            // block under Json.NET's default comment handling.
            File.WriteAllText(filePath, FileDescriptionComment + sb.ToString());
        }

        public static List<ConfigEntry> Load(string filePath)
        {
            // A missing file means no saved entries, so callers get an empty list instead of an
            // exception.
            if (!File.Exists(filePath))
            {
                return new List<ConfigEntry>();
            }

            string sRequestData = File.ReadAllText(filePath);

            JObject requestData = JObject.Parse(sRequestData);
            return JsonConfig.ReadJsonObject(requestData);
        }

        public static string GetFilePath(string seid)
        {
            char[] invalidFilenameChars = { '/', '\\', '<', '>', ':', '"', '|', '?', '*' };
            string safeSeid = seid;
            // Each listed character becomes '-', so "a/b:c" is stored as "a-b-c.conf".
            if (seid.IndexOfAny(invalidFilenameChars) != -1)
            {
                foreach (char c in invalidFilenameChars)
                {
                    safeSeid = safeSeid.Replace(c, '-');
                }
            }

            return Path.Combine(ServerPath.GetStorageFolder(), "profiles", safeSeid + ".conf");
        }

        static void WriteEntries(List<ConfigEntry> entries, JsonWriter writer)
        {
            writer.WriteStartObject();
            for (int i = 0; i < entries.Count; ++i)
            {
                ConfigEntry entry = entries[i];
                writer.WritePropertyName(entry.Name);

                // Null Items marks a leaf, written as a scalar value; otherwise recursion writes a
                // nested object, so an empty Items list yields {}.
                if (entry.Items == null)
                {
                    writer.WriteValue(entry.Value);
                    continue;
                }

                WriteEntries(entry.Items, writer);
            }

            writer.WriteEndObject();
        }
    }
}
