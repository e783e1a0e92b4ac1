/*
 * Shared helpers for writing Git objects. They build the "type length" header ending in a NUL,
 * write bytes while optionally feeding a SHA-1, and pick the objects/xx/rest path for a SHA.
 * MemoryObjectBuilder and DiskObjectBuilder both send headers and data through WriteData. The hash
 * therefore covers exactly the bytes handed to WriteData, in order, before any compression done by
 * the stream.
 */
using System.IO;
using System.Text;
using System.Security.Cryptography;

using LibGit2Sharp;

namespace Codice.Foreign
{
    public static class GitObjectWriter
    {
        /// <summary>
        /// Creates the two-character fan-out folder if needed and returns false only when the
        /// object file already exists. Example: sha "ab12..." maps to objectsFolder/ab/12..., using
        /// the remaining 38 characters as the file name.
        /// </summary>
        public static bool TryGetFinalOutputPath(
            string sha, string objectsFolder, out string path)
        {
            string outputFolder = Path.Combine(objectsFolder, sha.Substring(0, 2));

            bool folderExists = true;
            if (!Directory.Exists(outputFolder))
            {    
                folderExists = false;

                Directory.CreateDirectory(outputFolder);
            }

            path = Path.Combine(outputFolder, sha.Substring(2));
            // A folder created just now cannot hold the file, so the File.Exists check only
            // matters when the folder was already there.
            return !folderExists || !File.Exists(path);
        }

        public static void WriteHeader(GitObjectType type, long length, Stream stream)
        {
            // Public form without hashing: the header is written but fed to no SHA-1.
            WriteHeader(type, length, stream, null); 
        }
        
        internal static void WriteHeader(GitObjectType type, long length,
            Stream stream, SHA1CryptoServiceProvider shaProvider)
        {
            byte[] headerData = GetHeader(type, length);
            WriteData(headerData, headerData.Length, stream, shaProvider);
        }

        internal static void WriteData(byte[] buffer, int length, 
            Stream stream, SHA1CryptoServiceProvider shaProvider)
        {
            // The raw buffer is hashed before the write, so compression in the target stream does
            // not affect the ID.
            if (shaProvider != null)
                shaProvider.TransformBlock(buffer, 0, length, buffer, 0);

            stream.Write(buffer, 0, length);
        }

        static byte[] GetHeader(GitObjectType type, long length)
        {
            string stringType = GetStringType(type);
            // Example: a 12-byte blob gives "blob 12" followed by a NUL byte, encoded as ASCII.
            string header = string.Format("{0} {1}\0", stringType, length);
            return Encoding.ASCII.GetBytes(header);
        }

        static string GetStringType(GitObjectType type)
        {
            switch (type)
            {
                case GitObjectType.Blob:
                    return "blob";

                case GitObjectType.Tree:
                    return "tree";

                case GitObjectType.Commit:
                    return "commit";

                case GitObjectType.Tag:
                    return "tag";

                // Types other than blob, tree, commit and tag have no header name and are
                // rejected.
                default:
                    throw new ForeignSCMLocalizableException(
                        "BISYNC_TYPE_WITHOUT_BUILDER", type.ToString());  
            }
        }
    }
}
