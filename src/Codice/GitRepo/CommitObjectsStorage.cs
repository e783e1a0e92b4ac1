/*
 * Keeps a list of object ids for each commit, in a file named after the commit sha under a
 * "commit-objects-index" folder. Each file holds a 4-byte count followed by that many 20-byte raw
 * ids. Ids can be written from LibGit2Sharp ObjectIds or from sha strings, and are read back as
 * ObjectIds. Saving again for the same commit overwrites the earlier file.
 */
using System;
using System.Collections.Generic;
using System.IO;

using LibGit2Sharp;

namespace Codice.GitRepo
{
    class CommitObjectsStorage
    {
        internal CommitObjectsStorage(string storageBasePath)
        {
            // The folder is created during construction, so the save and read methods can assume
            // it exists.
            mFolderPath = Path.Combine(
                storageBasePath, FOLDER_NAME);

            if (!Directory.Exists(mFolderPath))
                Directory.CreateDirectory(mFolderPath);
        }

        internal void SaveCommitObjects(
            string commitSha, List<ObjectId> objects)
        {
            // FileMode.Create replaces any file already saved for this commit.
            using (FileStream file = new FileStream(
                GetCommitPath(commitSha), FileMode.Create))
            {
                using (BinaryWriter writer = new BinaryWriter(file))
                {
                    // BinaryWriter writes the count as a little-endian Int32; three objects give a
                    // file of 4 + 3 × 20 = 64 bytes.
                    writer.Write(objects.Count);

                    foreach (ObjectId objectSha in objects)
                        writer.Write(objectSha.RawId, 0, GIT_SHA_LENGTH);
                }
            }
        }

        internal void SaveCommitObjects(
            string commitSha, List<string> objects)
        {
            using (FileStream file = new FileStream(
                GetCommitPath(commitSha), FileMode.Create))
            {
                using (BinaryWriter writer = new BinaryWriter(file))
                {
                    writer.Write(objects.Count);

                    // One buffer serves every id, and each id is written out before the next
                    // conversion reuses the buffer.
                    byte[] bytes = new byte[GIT_SHA_LENGTH];
                    foreach (string objectSha in objects)
                    {
                        Codice.Client.BaseCommands.Sync.Storage.ShaConverter.GetBytes(objectSha, bytes);
                        writer.Write(bytes, 0, GIT_SHA_LENGTH);
                    }
                }
            }
        }

        internal List<ObjectId> ReadCommitObjects(string commitSha)
        {
            List<ObjectId> result = new List<ObjectId>();

            // FileMode.Open throws if nothing was saved for the commit, and FileShare.Read lets
            // other readers open the file at the same time.
            using (FileStream file = new FileStream(
                GetCommitPath(commitSha), FileMode.Open,
                FileAccess.Read, FileShare.Read))
            {
                using (BinaryReader reader = new BinaryReader(file))
                {
                    int size = reader.ReadInt32();

                    for (int i = 0; i < size; i++)
                    {
                        // A fresh array is allocated for each id, so no two ObjectIds are built
                        // from the same buffer.
                        byte[] bytes = new byte[GIT_SHA_LENGTH];
                        reader.Read(bytes, 0, GIT_SHA_LENGTH);

                        result.Add(new ObjectId(bytes));
                    }
                }
            }

            return result;
        }

        string GetCommitPath(string commitSha)
        {
            return Path.Combine(mFolderPath, commitSha);
        }

        string mFolderPath;

        const int GIT_SHA_LENGTH = 20; // SHA1: 20 bytes

        const string FOLDER_NAME = "commit-objects-index";
    }
}
