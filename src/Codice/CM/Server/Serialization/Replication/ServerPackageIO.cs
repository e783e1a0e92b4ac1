/*
 * Builds the temp-folder path of a transaction's package file and fills that file with downloaded
 * data, either chunk by chunk through WritePackageBytes or as a whole through
 * PackageIO.DownloadRemotePackage.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Interfaces;

namespace Codice.CM.Server.Serialization.Replication
{
    public class ServerPackageIO
    {
        public static string GetPackageFile(Guid trId, bool bDst)
        {
            // The suffix is appended directly to the Guid text, so a destination file ends in
            // "-dst.pack" and the other one ends in "pack" with no separator.
            string trPackFile = bDst ? "-dst.pack" : "pack";
            string fileName = trId.ToString() + trPackFile;

            return Path.Combine(
                Codice.Utils.TempPath.GetTempPath(), fileName);
        }

        public static void WritePackageBytes(
            Guid trId, long offset, byte[] data)
        {
            FileStream fs = null;

            try
            {
                // Chunks always go to the destination file, the same path that
                // DownloadRemotePackage returns.
                string packFile = GetPackageFile(trId, true);

                // An offset of zero creates the file or truncates an existing one; any other
                // offset opens the existing file, and FileMode.Open throws if it is not there yet.
                if (offset == 0)
                {
                    fs = new FileStream(packFile, FileMode.Create);
                }
                else
                {
                    fs = new FileStream(packFile, FileMode.Open, 
                        FileAccess.Write);
                    // Positioning past the current end and then writing extends the file, so
                    // chunks need not arrive in order once the first one has been written.
                    fs.Position = offset;
                }

                fs.Write(data, 0, data.Length);
            }
            finally
            {
                // Closing in finally releases the file even when Write or Open throws.
                if (fs != null) 
                    fs.Close();
            }
        }

        public static string DownloadRemotePackage(
            Guid trId,
            IReplicationHandler repHandler,
            PackageIO.DownloadPackageProgressDelegate progressDelegate)
        {
            // Uses the destination name so that this path and WritePackageBytes share one file for
            // the same transaction.
            string bigFileName = GetPackageFile(trId, true);

            PackageIO.DownloadRemotePackage(
                trId, repHandler, bigFileName, progressDelegate);

            return bigFileName;
        }
    }
}
