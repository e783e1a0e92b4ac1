/*
 * Splits a file on disk into fragments of at most 4 MB and queues them for compression and upload,
 * computing the file's hash on the way if none is known yet. Before each fragment is allocated,
 * its size is added to the shared UploadingSizeLimit, which blocks while too many bytes are in
 * flight. Each fragment carries the new revision id, an increasing segment number and a last flag,
 * and starts marked for zlib so the Compressor decides. Read errors are logged and rethrown.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.Client.BaseCommands.Sync;
using Codice.Client.BaseCommands.Sync.Pull.Trees;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.GitRepo.Data.Upload
{
    internal static class Reader
    {
        internal static void ReadData(
            GitPullerNewDataCheckinData ciData,
            UploaderQueue<ObjectData> pendingToCompress,
            UploadingSizeLimit sizeLimit)
        {
            // The symlink conversion runs on the path before the file is opened, so whatever it
            // changes is what gets read and hashed.
            if (ciData.Type == EnumRevisionType.enSymLink)
                SymlinkConverter.ConvertEncodingFromAsciiToUnicode(ciData.DiskPath);

            ulong segment = 0;
            bool isBinary = ciData.Type == EnumRevisionType.enBinaryFile;
            // A hash is computed only when ciData.Hash is empty; otherwise hashAlgorithm stays
            // null and every hashing step is skipped.
            var hashAlgorithm = string.IsNullOrEmpty(ciData.Hash) ?
                CryptoServices.GetHashAlgorithm(ServerConf.Get().IsFIPSCompliant()) : null;

            try
            {
                using (FileStream fs = new FileStream(ciData.DiskPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    ObjectData workingObject = null;
                    do
                    {
                        workingObject = new ObjectData();

                        workingObject.CompressionType = ZLIP_COMPRESSION_TYPE;
                        workingObject.DataType = RevisionDataType.DataInDB;
                        workingObject.FIdObject = ciData.NewId;
                        workingObject.Segment = segment++;

                        int sizeToRead = GetSizeToRead(fs);
                        sizeLimit.AddSize(sizeToRead);

                        workingObject.Data = new byte[sizeToRead];
                        workingObject.DataLen = fs.Read(workingObject.Data, 0, sizeToRead);
                        // An empty file yields one segment with DataLen 0 and bLast true, since
                        // Length equals Position at 0.
                        workingObject.bLast = fs.Length == fs.Position;

                        // All fragments but the last go through TransformBlock, and the last is
                        // fed to TransformFinalBlock after the loop, so each byte is hashed once.
                        // A single-fragment file uses only TransformFinalBlock.
                        if (hashAlgorithm != null &&
                            !workingObject.bLast)
                        {
                            hashAlgorithm.TransformBlock(workingObject.Data, 0, workingObject.DataLen, workingObject.Data, 0);
                        }

                        pendingToCompress.Enqueue(workingObject);

                    } while (!workingObject.bLast);

                    if (hashAlgorithm == null)
                        return;

                    hashAlgorithm.TransformFinalBlock(workingObject.Data, 0, workingObject.DataLen);

                    ciData.Hash = Convert.ToBase64String(hashAlgorithm.Hash);
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "The file {0} cannot be readed. Error: {1}",
                    ciData.DiskPath, ex.Message);
                throw;
            }
            finally
            {
                if (hashAlgorithm != null)
                    hashAlgorithm.Dispose();
            }
        }

        /// <summary>
        /// Example: a 10 MB file gives fragments of 4 MB, 4 MB and 2 MB as segments 0, 1 and 2.
        /// </summary>
        static int GetSizeToRead(Stream stream)
        {
            long remainingBytes = stream.Length - stream.Position;

            if (remainingBytes > MAX_FRAGMENT_SIZE)
                return MAX_FRAGMENT_SIZE;

            return (int)remainingBytes;
        }

        static ILog mLog = LogManager.GetLogger("git");

        internal const int MAX_FRAGMENT_SIZE = 4 * 1024 * 1024;

        const short ZLIP_COMPRESSION_TYPE = 2;
    }
}
