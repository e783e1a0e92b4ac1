/*
 * Provides a switchable hook that does nothing until Enable is called. Once enabled, object ids
 * above int.MaxValue for organizations 2 through 8293 are translated into smaller blob ids.
 * Successful uploads for those organizations are appended to uploadedblobs.dat under the server
 * path.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud
{
    internal static class FakeBlobsFor50KUsersTest
    {
        internal static void Enable()
        {
            mbIsEnabled = true;
        }

        /// <summary>
        /// Returns true only when enabled, for an organization in the range, and for an id above
        /// int.MaxValue. For example, objectId 2147483657 gives 10, while objectId 2147483647
        /// returns false and leaves the out value at 0.
        /// </summary>
        internal static bool UseTranslatedBlobKey(uint orgId, long objectId, out long translatedBlobId)
        {
            translatedBlobId = 0;

            if (!mbIsEnabled)
                return false;

            if (!IsTestingOrganization(orgId))
                return false;

            const long BASE_TEST_DELTA = int.MaxValue;
            if (objectId <= BASE_TEST_DELTA)
                return false;

            translatedBlobId = objectId - int.MaxValue;
            return true;
        }

        internal static void LogUploadedBlobs(List<UploadWriteCacheToCloud.UploadRequest> requests)
        {
            if (!mbIsEnabled)
                return;

            if (requests == null || requests.Count == 0)
                return;

            try
            {
                // Append mode creates the file if it is missing and keeps earlier lines. Each line
                // is written as revId-segment@repId@orgId.
                using (var writer = new FileStream(mLogFilePath, FileMode.Append))
                {
                    using (var sWriter = new StreamWriter(writer))
                    {
                        foreach (UploadWriteCacheToCloud.UploadRequest request in requests)
                        {
                            if (IsTestingOrganization(request.OrgId))
                                sWriter.WriteLine("{0}-{1}@{2}@{3}", request.RevId, request.Segment, request.RepId, request.OrgId);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // An I/O failure is only logged as a warning, so the caller's upload loop is never
                // interrupted by this logging.
                mLog.WarnFormat("The uploaded blobs for testing cannot be saved. Error: {0}", ex.Message);
            }
        }

        static bool IsTestingOrganization(uint orgId)
        {
            return orgId >= 2 && orgId <= 8293;
        }

        static string mLogFilePath = System.IO.Path.Combine(ServerPath.Get(), "uploadedblobs.dat");
        /// <summary>
        /// The field is volatile so that a flag set by Enable on one thread is seen by the upload
        /// threads; nothing here resets it to false.
        /// </summary>
        static volatile bool mbIsEnabled = false;
        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
