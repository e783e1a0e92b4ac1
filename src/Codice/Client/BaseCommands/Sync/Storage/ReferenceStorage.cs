/*
 * Maps branch or tag ids to a changeset id and a foreign name, held in one dictionary and in a
 * text file. Initialize loads the file. SaveMapping appends a line for a new id, but rewrites the
 * whole file from memory when an id is remapped, so the file keeps one line per id.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    /// <summary>
    /// ReferenceStorage writes down a plain text file and
    ///  keeps all the data in memory. This is possible because
    /// the amount of data (file contents) is so low, that
    /// we just make sure that the storage folder is added to
    /// the backup process.
    /// The elements in the file are separated by new lines
    /// [branchId/tagId]:[cset id]:[foreign name]
    /// </summary>
    internal class ReferenceStorage
    {
        internal ReferenceStorage(string folder)
        {
            mFilePath = Path.Combine(folder, STORAGE_FILE);
        }

        /// <summary>
        /// Call this before SaveMapping, because a remap rewrites the file from memory alone and
        /// would drop lines that were never loaded. A later line for the same id replaces an
        /// earlier one.
        /// </summary>
        internal void Initialize()
        {
            if (!File.Exists(mFilePath))
                return;

            using (StreamReader reader = StreamBuilder.BuildStreamReader(mFilePath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line == string.Empty)
                        continue;

                    // Empty tokens are dropped, so a line needs exactly three non-empty parts. A
                    // foreign name that contains ':' splits into more tokens and throws.
                    string[] tokens = line.Split(
                        new char[] { SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length != 3)
                        throw WrongFormatExceptionBuilder.BuildException(STORAGE_FILE, line);

                    int objId;
                    if (!int.TryParse(tokens[0], out objId))
                        throw WrongFormatExceptionBuilder.BuildException(STORAGE_FILE, line);

                    int csetId;
                    if (!int.TryParse(tokens[1], out csetId))
                        throw WrongFormatExceptionBuilder.BuildException(STORAGE_FILE, line);

                    CacheMapping(objId, tokens[2], csetId);
                }
            }
        }

        /// <summary>
        /// Returns null when the id has no mapping. Ids are cast to int before the lookup.
        /// </summary>
        internal TranslatedForeignReference GetMapping(long objId)
        {
            TranslatedForeignReference translatedReference;
            if (mForeignReferences.TryGetValue((int)objId, out translatedReference))
                return translatedReference;

            return null;
        }

        internal List<long> GetAllReferencedChangesets()
        {
            List<long> changesetsReferenced = new List<long>();

            // One entry per reference, so a changeset shared by several references appears several
            // times.
            foreach (TranslatedForeignReference translatedReference in mForeignReferences.Values)
                changesetsReferenced.Add(translatedReference.CsetId);

            return changesetsReferenced;
        }

        internal void SaveMapping(
            long objId, string foreignName, long csetId)
        {
            // Checked before caching, since CacheMapping makes every id present.
            bool bUpdateMapping = mForeignReferences.ContainsKey((int)objId);

            CacheMapping(objId, foreignName, csetId);

            if (!bUpdateMapping)
            {
                WriteNewMapping(objId, foreignName, csetId);
                return;
            }

            WriteAllMappings();
        }

        void WriteNewMapping(
            long objId, string foreignName, long csetId)
        {
            using (StreamWriter writer =
                StreamBuilder.BuildAppendedStreamWriter(mFilePath))
            {
                // Line layout is objId:csetId:foreignName, which matches the token order
                // Initialize parses.
                writer.WriteLine(string.Format(
                    "{0}{1}{2}{1}{3}",
                    objId, SEPARATOR, csetId, foreignName));
            }
        }

        void WriteAllMappings()
        {
            using (StreamWriter writer =
                StreamBuilder.BuildOverwrittenStreamWriter(mFilePath))
            {
                foreach (KeyValuePair<int, TranslatedForeignReference> mapping in mForeignReferences)
                {
                    writer.WriteLine(string.Format(
                        "{0}{1}{2}{1}{3}",
                        mapping.Key, SEPARATOR,
                        mapping.Value.CsetId, mapping.Value.Reference));
                }
            }
        }

        void CacheMapping(long objId, string foreignName, long csetId)
        {
            TranslatedForeignReference translatedReference = new TranslatedForeignReference(
                foreignName, csetId);

            mForeignReferences[(int)objId] = translatedReference;
        }

        Dictionary<int, TranslatedForeignReference> mForeignReferences = new Dictionary<int, TranslatedForeignReference>();
        string mFilePath;

        const string STORAGE_FILE = "reference.mapping.conf";
        const char SEPARATOR = ':';
    }
}
