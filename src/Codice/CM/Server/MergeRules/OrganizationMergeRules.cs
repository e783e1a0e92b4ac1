/*
 * Persists merge-rule arrays as indented UTF-8 JSON, omitting null-valued properties. Reading a
 * file that does not exist yields an empty array rather than an error.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Codice.CM.Server.MergeRules
{
    public class OrganizationMergeRules
    {
        public static void Write(
            MergeRule[] rules,
            string rulesConfigPath)
        {
            // WriteAllText replaces any previous content of the file entirely.
            File.WriteAllText(
                rulesConfigPath,
                JsonConvert.SerializeObject(rules, mSerializerSettings),
                Encoding.UTF8);
        }

        public static MergeRule[] Read(
            string rulesConfigPath)
        {
            if (!File.Exists(rulesConfigPath))
                return new MergeRule[0];

            // Malformed JSON throws from Newtonsoft, since nothing here catches it. A file
            // containing just null deserializes to null, not to an empty array.
            return JsonConvert.DeserializeObject<MergeRule[]>(
                File.ReadAllText(rulesConfigPath, Encoding.UTF8),
                mSerializerSettings);
        }

        static readonly JsonSerializerSettings mSerializerSettings =
            new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Newtonsoft.Json.Formatting.Indented
            };
    }
}
