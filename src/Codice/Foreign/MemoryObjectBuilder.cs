/*
 * Builds Git objects whose content is already in memory. It writes header and data through the
 * adapter into a fixed 3MB buffer while hashing the uncompressed bytes. It then copies the
 * buffered bytes to objects/xx/rest unless that file already exists. Blob, tree and commit
 * builders share one instance, and the hash and buffer are reused on each call, so calls must not
 * overlap.
 */
using System.IO;
using System.Security.Cryptography;

using LibGit2Sharp;

namespace Codice.Foreign
{
    public class MemoryObjectBuilder
    {
        public MemoryObjectBuilder(IObjectBuilderStreamAdapter adapter,
                                   string outputFolder)
        {
            mStreamAdapter = adapter;
            mOutputFolder = outputFolder;
        }

        internal ObjectId WriteObject(GitObjectType type, byte[] buffer, int length)
        {
            // Resets the hash state left by the previous object.
            mShaProvider.Initialize();
            // A MemoryStream over a fixed array cannot grow, so output larger than mBuffer makes
            // the write throw.
            Stream stream = new MemoryStream(mBuffer);

            try
            {
                stream = mStreamAdapter.PrepareStreamForHeader(stream);
                GitObjectWriter.WriteHeader(type, length, stream, mShaProvider);

                ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream compressedStream = 
                    mStreamAdapter.PrepareStreamForData(stream);

                GitObjectWriter.WriteData(buffer, length, compressedStream, mShaProvider);

                mShaProvider.TransformFinalBlock(new byte[0], 0, 0);

                ObjectId result = new ObjectId(mShaProvider.Hash);
                // Finish flushes the remaining deflated bytes into mBuffer before Position is read
                // as the byte count to save. The hash is already final because it covers only
                // uncompressed bytes.
                compressedStream.Finish();

                WriteObjectInDisk(result.Sha, stream.Position, mOutputFolder);

                return result;

            }
            finally
            {
                stream.Close(); 
            }   
        }

        void WriteObjectInDisk(string sha, long length, string outputFolder)
        {
            string finalOutputPath = null;
            // An existing file under this SHA already holds the same object, so nothing is
            // written.
            if (!GitObjectWriter.TryGetFinalOutputPath(
                sha, mOutputFolder, out finalOutputPath))
            {
                return;
            }

            using (FileStream fileStream = new FileStream(finalOutputPath, FileMode.CreateNew))
            {
                fileStream.Write(mBuffer, 0, (int)length);
            }
        }

        IObjectBuilderStreamAdapter mStreamAdapter;

        /// <summary>
        /// Blobs at or above this size go through DiskObjectBuilder instead; BlobBuilder makes that
        /// choice.
        /// </summary>
        internal const int MAX_OBJECT_SIZE = 2 * 1024 * 1024; // 2MB

        /// <summary>
        /// Half again the largest in-memory object, leaving room for the header and the compressed
        /// output.
        /// </summary>
        byte[] mBuffer = new byte[MAX_OBJECT_SIZE + MAX_OBJECT_SIZE / 2]; // 3MB
        SHA1CryptoServiceProvider mShaProvider = new SHA1CryptoServiceProvider();

        string mOutputFolder;
    }
}
