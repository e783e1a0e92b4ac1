using System.IO;
using System.Collections.Generic;

using LibGit2Sharp;

using Codice.Foreign;

namespace Codice.GitRepo.Pack
{
    static class PackageObjectDumper
    {
        /// <summary>
        /// packPath may name the ".idx" or the bare base path; the ".pack" must sit beside it.
        /// </summary>
        public static void Dump(string packPath, string objectsFolder)
        {
            // If 'packPath' is a '.idx', we strip the file extension
            // Let the developer pass us a file with the '.idx' extension, it is easier
            // for him/her to find them on disk.
            if (packPath.EndsWith(".idx"))
                packPath = packPath.Remove(packPath.Length - ".idx".Length);

            List<GitPackObject> objects = GitPackReader.ReadObjectsTable(packPath);

            using (FileStream stream = new FileStream(packPath + ".pack", FileMode.Open, FileAccess.Read))
            {
                // Given a 'GitPackObject' the dumper opens a stream at the offset where the object data is located.
                // The data is write as it is found in the Pack file, with no processing at all.
                // That is how it is actually stored in the pack file.
                byte[] buffer = new byte[8192];

                foreach (GitPackObject obj in objects)
                {
                    string finalPath;

                    // Objects for which no output path is returned are skipped.
                    if (!GitObjectWriter.TryGetFinalOutputPath(obj.Sha, objectsFolder, out finalPath))
                        continue;

                    // CreateNew throws if the file already exists.
                    using (FileStream outputStream = new FileStream(finalPath, FileMode.CreateNew))
                    {
                        // The data is copied still deflated, so only the header written here is
                        // uncompressed and the output is not a loose object file as git writes it.
                        GitObjectWriter.WriteHeader(
                            ConvertGitObjectType(obj.Type), obj.Length, outputStream);

                        // Position our stream to the start of the data
                        stream.Position = obj.PackDataOffset;

                        // We need to read obj.PackDataLength bytes starting at the offset position
                        int totalBytesRead = 0;

                        // A read returning 0 before the length is reached would loop forever.
                        while (totalBytesRead < obj.PackDataLength)
                        {
                            int bytesToRead = (int)(obj.PackDataLength - totalBytesRead);

                            if (bytesToRead > buffer.Length)
                                bytesToRead = buffer.Length;

                            int foundBytes = stream.Read(buffer, 0, bytesToRead);
                            totalBytesRead += foundBytes;

                            outputStream.Write(buffer, 0, foundBytes);
                        }
                    }
                }
            }
        }

        static LibGit2Sharp.GitObjectType ConvertGitObjectType(Pack.GitObjectType type)
        {
            switch (type)
            {
                case Pack.GitObjectType.Commit:
                    return LibGit2Sharp.GitObjectType.Commit;
                case Pack.GitObjectType.Tree:
                    return LibGit2Sharp.GitObjectType.Tree;
                case Pack.GitObjectType.Blob:
                    return LibGit2Sharp.GitObjectType.Blob;
                case Pack.GitObjectType.Tag:
                    return LibGit2Sharp.GitObjectType.Tag;
            }

            throw new System.Exception(string.Format("unexpected git object type '{0}'", type));
        }
    }
}
