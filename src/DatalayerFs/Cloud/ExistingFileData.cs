/*
 * Works out which object/segment pairs already exist. It looks in the organization's repository
 * folder in the write cache, then in the read cache, and asks IExistOnCloud only about the pairs
 * found in neither. The result is the union of the local hits and the cloud answer.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;

namespace DatalayerFs.Cloud
{
    internal static class ExistingFileData
    {
        internal static HashSet<DataObjIdPlusSegment> Get(
            uint orgId,
            RepId repId,
            List<DataObjIdPlusSegment> fileDatas,
            string writeCachePath,
            string readCachePath,
            IExistOnCloud existOnCloud)
        {
            string organization = OrganizationFolder.Get(orgId);
            string repWriteCachePath = CacheRepositoryPath.Get(organization, repId, writeCachePath);
            string repReadCachePath = CacheRepositoryPath.Get(organization, repId, readCachePath);

            bool dirWriteCacheExists = Directory.Exists(repWriteCachePath);
            bool dirReadCacheExists = Directory.Exists(repReadCachePath);

            // When neither repository folder exists, the whole list goes to the cloud in one call
            // and no file is probed.
            if (!dirWriteCacheExists && !dirReadCacheExists)
            {
                return existOnCloud.GetExistingSegments(orgId, repId, fileDatas);
            }

            HashSet<DataObjIdPlusSegment> ret = new HashSet<DataObjIdPlusSegment>();

            // The capacity is preset to the input count, because in the worst case no pair is
            // found locally.
            List<DataObjIdPlusSegment> fileDataNotOnCache = new List<DataObjIdPlusSegment>(fileDatas.Count);

            foreach (DataObjIdPlusSegment idAndSegment in fileDatas)
            {
                // The write cache is probed first, and a hit there skips the read-cache probe for
                // that pair.
                if (dirWriteCacheExists && ExistOnCache.Exists(repWriteCachePath, idAndSegment))
                {
                    ret.Add(idAndSegment);
                    continue;
                }

                if (dirReadCacheExists && ExistOnCache.Exists(repReadCachePath, idAndSegment))
                {
                    ret.Add(idAndSegment);
                    continue;
                }

                fileDataNotOnCache.Add(idAndSegment);
            }

            // When every pair was found locally, the cloud call is skipped entirely.
            if (fileDataNotOnCache.Count == 0)
            {
                return ret;
            }

            ret.UnionWith(existOnCloud.GetExistingSegments(orgId, repId, fileDataNotOnCache));
            return ret;
        }
    }
}
