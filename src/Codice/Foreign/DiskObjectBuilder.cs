/*
 * Builds one large Git object at a time by streaming it to a uniquely named temporary file while
 * hashing the uncompressed bytes, then moves the file into the objects folder under its SHA-1.
 * Callers go through Initialize, WriteHeader, repeated WriteData, WriteObject and Finish. The
 * stream adapter decides which parts of the file are deflated. The temp path, hash and stream are
 * held per instance, so calls for two objects must not interleave.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

using LibGit2Sharp;

namespace Codice.Foreign
{
    public class DiskObjectBuilder
    {
        public DiskObjectBuilder(IObjectBuilderStreamAdapter adapter,
                                 string outputFolder)
        {
            mStreamAdapter = adapter;
            mOutputFolder = outputFolder;
        }

        internal void Initialize()
        {
            // Each object gets a fresh GUID file name. FileMode.CreateNew in WriteHeader fails
            // rather than overwrite if that name exists.
            mTmpPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            mShaProvider.Initialize();
        }

        internal void WriteHeader(GitObjectType type, long length)
        {
            Stream stream = new FileStream(mTmpPath, FileMode.CreateNew);
            stream = mStreamAdapter.PrepareStreamForHeader(stream);
            // The header is hashed together with the data, which is how a Git object ID is formed.
            GitObjectWriter.WriteHeader(type, length, stream, mShaProvider);
            mDeflaterStream = mStreamAdapter.PrepareStreamForData(stream);
        }

        internal void WriteData(byte[] buffer, int length)
        {
            GitObjectWriter.WriteData(buffer, length, mDeflaterStream, mShaProvider);
        }

        internal void Finish()
        {
            if (mDeflaterStream != null)
                mDeflaterStream.Close();
        }

        internal ObjectId WriteObject()
        {
            // The empty final block completes the hash so Hash can be read. The stream is closed
            // before the file is moved or deleted.
            mShaProvider.TransformFinalBlock(new byte[0], 0, 0);
            ObjectId sha = new ObjectId(mShaProvider.Hash);
            mDeflaterStream.Close();

            string finalOutputPath;
            // If the object file already exists, the temporary copy is discarded; the SHA is
            // returned either way.
            if (!GitObjectWriter.TryGetFinalOutputPath(
                sha.Sha, mOutputFolder, out finalOutputPath))
            {
                File.Delete(mTmpPath);
                return sha;
            }

            File.Move(mTmpPath, finalOutputPath);

            return sha;
        }

        string mTmpPath;
        DeflaterOutputStream mDeflaterStream;
        IObjectBuilderStreamAdapter mStreamAdapter;

        SHA1CryptoServiceProvider mShaProvider = new SHA1CryptoServiceProvider();

        string mOutputFolder;
    }
}
