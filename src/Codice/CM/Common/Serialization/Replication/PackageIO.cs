/*
 * Moves a replication package between a local file and a remote IReplicationHandler in 512 KB
 * chunks, keyed by a transaction Guid. Downloads pull chunks by offset until the handler returns
 * null, and uploads send successive slices of the file up to fileSize. The nested downloader and
 * uploader each choose between the handler's 32-bit and 64-bit offset calls: the first call tries
 * the 64-bit one and the outcome is remembered for the rest of the transfer. Progress callbacks
 * receive the bytes moved so far and the total.
 */
using System;
using System.IO;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization.Replication;

using Codice.CM.Interfaces;
using System.Runtime.Remoting;

namespace Codice.CM.Common.Serialization.Replication
{
    public class PackageIO
    {
        public delegate void DownloadPackageProgressDelegate(
            long downloadedBytes,
            long totalBytes);

        public delegate void UploadPackageProgressDelegate(
            long uploadedBytes,
            long totalBytes);

        public static string DownloadRemotePackage(
            Guid trId,
            IReplicationHandler repHandler,
            string fileName,
            DownloadPackageProgressDelegate progressDelegate)
        {
            FileStream stream = null;

            try
            {
                // FileMode.Create truncates any existing file at fileName, so a download always
                // starts from an empty file.
                stream = new FileStream(fileName, FileMode.Create); //$FileStreamOK=temp_disposed_properly

                long offset = 0;
                int size = 524288; // 512 * 1024;

                PackageFileDownloader packageFileDownloader = new PackageFileDownloader(repHandler);

                // This probe is also the downloader's first call, so it settles which remote
                // method the loop below uses.
                long totalBytes = TryToGetTotal(trId, packageFileDownloader);

                byte[] data;
                // A null chunk marks the end of the package. Offset grows by each chunk's actual
                // length, so chunks shorter than size still leave the offset correct.
                while ((data = packageFileDownloader.
                    GetPackage(trId, offset, size)) != null)
                {
                    stream.Write(data, 0, data.Length);
                    offset += data.Length;
                    // totalBytes may be NO_TOTAL (-1) when the size probe gave no usable answer.
                    if (progressDelegate != null)
                        progressDelegate(offset, totalBytes);
                }
                mLog.DebugFormat("Downloaded replication package with {0} bytes in {1}", offset, fileName);
                return fileName;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
        }

        /// <summary>
        /// Tracks which remote call the handler accepts; it stays Unknown until the first transfer
        /// call decides it.
        /// </summary>
        private enum RemoteMethodType
        {
            Int32Offset,
            Int64Offset,
            Unknown
        };

        /// <summary>
        /// Asks for one byte at offset 0. If the reply is exactly sizeof(long) = 8 bytes, it is
        /// read as the package's total size; any other length returns NO_TOTAL.
        /// </summary>
        static long TryToGetTotal(
            Guid trId,
            PackageFileDownloader packageDownloader)
        {
            byte[] totalData = packageDownloader.GetPackage(trId, 0, 1);

            if (totalData.Length != sizeof(long))
                return NO_TOTAL;

            using (MemoryStream mstr = new MemoryStream(totalData))
            {
                PlasticBinaryReader reader = new PlasticBinaryReader(mstr);
                    
                return reader.ReadInt64();
            }
        }

        /// <summary>
        /// Sends the first fileSize bytes of packageFile; -1 means the whole file, and a smaller
        /// value sends only that prefix. The finally block closes the file, reports fileSize as
        /// done and, if asked, deletes the file, whether or not the loop completed.
        /// </summary>
        public static void UploadRemotePackage(
            Guid trId,
            IReplicationHandler repHandler,
            string packageFile,
            long fileSize,
            bool bDeleteAfterUpload,
            UploadPackageProgressDelegate progressDelegate)
        {
            FileStream stream = null;

            try
            {
                stream = new FileStream(packageFile, FileMode.Open, FileAccess.Read); //$FileStreamOK=temp_disposed_properly

                if (fileSize == -1)
                    fileSize = stream.Length;

                if (fileSize > stream.Length)
                    throw new CmException(
                        "REPLICATION_DATA_CORRUPTED", new object[] { "Metadata cannot be bigger than data" });

                mLog.DebugFormat("Going to upload replication package with {0} bytes from {1}",
                    fileSize, packageFile);

                long offset = 0;
                int size = 524288; // 512 * 1024;

                // For fileSize 1,200,000 the chunk sizes are 524,288, then 524,288, then the
                // remaining 151,424 bytes, after which count reaches 0 and the loop ends.
                int count = (int)(fileSize > size ? size : fileSize);

                byte[] data = new byte[count];

                PackageFileUploader packageFileUploader = new PackageFileUploader(repHandler);

                while (count > 0)
                {
                    int numBytes = stream.Read(data, 0, count);
                    // A zero-byte read means the file ended before fileSize bytes were sent.
                    if (numBytes == 0)
                        throw new CmException("REPLICATION_DATA_EOF");

                    packageFileUploader.SendPackage(trId, offset, data);

                    offset += data.Length;
                    long remaining = fileSize - offset;
                    count = remaining > size ? size : (int)remaining;
                    // The buffer is reallocated only for the last, shorter chunk, because
                    // SendPackage sends the whole array and data.Length is what advances offset.
                    if (count > 0 && data.Length != count)
                        data = new byte[count];

                    if (progressDelegate != null)
                        progressDelegate(offset, fileSize);
                }
            }
            finally
            {
                if (stream != null)
                    stream.Close();

                if (progressDelegate != null)
                    progressDelegate(fileSize, fileSize);

                // Deletion errors are logged and swallowed so they cannot replace an exception
                // from the upload itself.
                try
                {
                    if (bDeleteAfterUpload && File.Exists(packageFile))
                        File.Delete(packageFile);
                }
                catch
                {
                    mLog.WarnFormat("Error deleting the merge metadata {0} package after uploading", packageFile);
                }
            }
        }

        /// <summary>
        /// Wraps the handler's download calls and keeps the method choice across the chunks of one
        /// transfer, so only the first call probes.
        /// </summary>
        class PackageFileDownloader
        {
            internal PackageFileDownloader(
                IReplicationHandler replicationHandler)
            {
                mReplicationHandler = replicationHandler;
            }

            internal byte[] GetPackage(Guid trId, long offset, int size)
            {
                switch (mRemoteMethodType)
                {
                    case RemoteMethodType.Int32Offset:
                        return mReplicationHandler.GetPackage(trId, (int)offset, size);
                    case RemoteMethodType.Int64Offset:
                        return mReplicationHandler.GetBigPackage(trId, offset, size);

                    case RemoteMethodType.Unknown:
                        // The call context is copied before the probe so that the fallback call
                        // runs with the context as it was before the failed attempt.
                        CmCallContext cmCallContext = CmCallContext.Current.Clone();

                        try
                        {
                            // unknown remote method type, need to figure out if we
                            // can use the new method (size not a 32-bit integer anymore)
                            var package = mReplicationHandler.GetBigPackage(trId, offset, size);
                            // seems that the method call didn't latch on any issue.
                            // just continue using the 64-bit version
                            mRemoteMethodType = RemoteMethodType.Int64Offset;
                            return package;
                        }
                        catch (RemotingException)
                        {
                            // seems like there is no support for the new method version.
                            mRemoteMethodType = RemoteMethodType.Int32Offset;
                            CmCallContext.Current.Set(cmCallContext);
                            // let the classic method response
                            return mReplicationHandler.GetPackage(trId, (int)offset, size);
                        }
                    default:
                        throw new NotImplementedException("GetPackage unknown method type");
                }
            }

            IReplicationHandler mReplicationHandler;
            RemoteMethodType mRemoteMethodType = RemoteMethodType.Unknown;
        }

        /// <summary>
        /// Upload counterpart of PackageFileDownloader, with the same probe-then-remember logic
        /// over SendBigPackage and SendPackage.
        /// </summary>
        class PackageFileUploader
        {
            internal PackageFileUploader(
                IReplicationHandler replicationHandler)
            {
                mReplicationHandler = replicationHandler;
            }

            internal void SendPackage(Guid trId, long offset, byte[] data)
            {
                switch (mRemoteMethodType)
                {
                    case RemoteMethodType.Int32Offset:
                        mReplicationHandler.SendPackage(trId, (int)offset, data);
                        break;
                    case RemoteMethodType.Int64Offset:
                        mReplicationHandler.SendBigPackage(trId, offset, data);
                        break;

                    case RemoteMethodType.Unknown:
                        // Same snapshot as in the downloader. It is restored before the 32-bit
                        // retry of this chunk, so the chunk is still sent once the fallback is
                        // chosen.
                        CmCallContext cmCallContext = CmCallContext.Current.Clone();

                        try
                        {
                            // unknown remote method type, need to figure out if we
                            // can use the new method (size not a 32-bit integer anymore)
                            mReplicationHandler.SendBigPackage(trId,
                                                               offset,
                                                               data);
                            // seems that the method call didn't latch on any issue.
                            // just continue using the 64-bit version
                            mRemoteMethodType = RemoteMethodType.Int64Offset;
                        }
                        catch (RemotingException)
                        {
                            // seems like there is no support for the new method version.
                            mRemoteMethodType = RemoteMethodType.Int32Offset;
                            CmCallContext.Current.Set(cmCallContext);

                            // let the classic method response
                            mReplicationHandler.SendPackage(trId,
                                                            (int)offset,
                                                            data);
                        }
                        break;

                    default:
                        throw new NotImplementedException("GetPackage unknown method type");
                }
            }

            IReplicationHandler mReplicationHandler;

            RemoteMethodType mRemoteMethodType = RemoteMethodType.Unknown;
        }

        static readonly ILog mLog = LogManager.GetLogger("PackageIO");
        /// <summary>
        /// Passed as the total to download progress when the size probe fails.
        /// </summary>
        const int NO_TOTAL = -1;
    }
}
