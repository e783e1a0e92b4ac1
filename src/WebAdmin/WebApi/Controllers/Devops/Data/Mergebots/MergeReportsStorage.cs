/*
 * Keeps merge reports as one JSON array per mergebot per day, with the files for each month
 * grouped in a folder. SaveMergeReport writes a fresh array when the file is missing or empty.
 * Otherwise it splices the new report into the existing array in place, so the file stays a single
 * array that Load reads back whole.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.CM.Server.Devops;

using Newtonsoft.Json;

namespace WebAdmin.WebApi.Controllers.Devops.Data.Mergebots
{
    public static class MergeReportsStorage
    {
        private const string MERGEREPORTS_FOLDER = "mergereports";

        public static void SaveMergeReport(MergeReport mergeReport, string filePath)
        {
            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

            // A zero-length file counts as missing, because the append path needs an existing
            // closing bracket to write over.
            if (!File.Exists(filePath) || new FileInfo(filePath).Length == 0)
            {
                WriteMergeReport(mergeReport, filePath);
                return;
            }

            AppendMergeReport(mergeReport, filePath);
        }

        public static List<MergeReport> Load(string filePath)
        {
            if (!File.Exists(filePath))
                return new List<MergeReport>();

            string content = File.ReadAllText(filePath);

            return JsonConvert.DeserializeObject<List<MergeReport>>(content);
        }

        public static string GetFilePath(string mergebotName, DateTime timestamp)
        {
            // Reports from one day share a file, and days from one month share a folder: the
            // folder is named yyyyMM and the file yyyyMMdd.json.
            string monthFolder = timestamp.ToString("yyyyMM");
            string fileName = timestamp.ToString("yyyyMMdd") + ".json";

            return Path.Combine(
                DevopsStoragePath.GetDataMergebotsFolder(), 
                DevopsStoragePath.GetReportFileNameFromName(mergebotName),
                MERGEREPORTS_FOLDER,
                monthFolder,
                fileName
            );
        }

        private static void WriteMergeReport(MergeReport mergeReport, string filePath)
        {
            string json = MergeReportsJson.Serialize(new List<MergeReport>() { mergeReport });
            File.WriteAllText(filePath, json);
        }

        private static void AppendMergeReport(MergeReport mergeReport, string filePath)
        {
            string json = MergeReportsJson.Serialize(new List<MergeReport>() { mergeReport });
            // The serialized one-element array loses its opening bracket and gains a leading
            // comma. What remains is the report followed by the closing bracket, ready to follow
            // the existing last element.
            int initIndex = json.IndexOf('[');
            json = "," + json.Remove(0, initIndex + 1);
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite))
            {
                stream.Seek(0, SeekOrigin.End);

                char lastChar;
                long position;

                // Scans backwards one byte at a time, resetting the position after each read so
                // the next seek moves one byte further back. When ']' is found the stream sits on
                // it, so the write replaces it.
                do
                {
                    position = stream.Seek(-1, SeekOrigin.Current);
                    byte b = (byte)stream.ReadByte();
                    stream.Position = position;
                    lastChar = (char)b;
                }
                while (lastChar != ']' && position > 0);

                byte[] addition = new UTF8Encoding(true).GetBytes(json);
                stream.Write(addition, 0, addition.Length);
            }
        }
    }
}
