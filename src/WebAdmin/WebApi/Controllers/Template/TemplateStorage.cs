/*
 * Saves a template tree as a text prefix followed by its JSON, and loads it back; a missing file
 * loads as an empty list.
 */
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json;

namespace WebAdmin.WebApi.Controllers.Template
{
    public static class TemplateStorage
    {
        public static void Save(List<TemplateEntry> entry, string fileComment, string filePath)
        {
            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

            string jsonData = TemplateJson.Serialize(entry);
            File.WriteAllText(filePath, fileComment + jsonData);
        }

        public static List<TemplateEntry> Load(string filePath)
        {
            if (!File.Exists(filePath))
                return new List<TemplateEntry>();

            // Load parses the whole file, prefix included, so Save's fileComment has to be text
            // the Json.NET reader accepts before the array, such as a comment.
            string content = File.ReadAllText(filePath);

            return JsonConvert.DeserializeObject<List<TemplateEntry>>(content);
        }
    }
}
