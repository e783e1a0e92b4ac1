/*
 * Supplies do-nothing versions of the cloud blob store's upload, existence-check and read-cache
 * deletion hooks, plus a key type built from a revision id and segment, whose equality and hash
 * both use those two fields.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace DatalayerFs.Cloud
{
    internal class PendingUploadToCloud : CloudBlobStore.IUploadToCloud
    {
        void CloudBlobStore.IUploadToCloud.Upload(string path)
        {
        }
    }

    internal class PendingExistOnCloud : CloudBlobStore.IExistOnCloud
    {
        bool CloudBlobStore.IExistOnCloud.Exists(RepId repId, long revId, ulong segment)
        {
            // Returning false means every revision segment is treated as absent from the cloud.
            return false;
        }
    }

    internal class PendingDeleteFromReadCache : CloudBlobStore.IDeleteFromReadCache
    {
        void CloudBlobStore.IDeleteFromReadCache.Revisions(
            RepId repId, HashSet<long> revIds)
        {
        }

        void CloudBlobStore.IDeleteFromReadCache.Segment(
            RepId repId, long revId, ulong segment)
        {
        }
    }
}

namespace Codice.CM.PlasticCacheServer
{
    internal struct DataRequest
    {
        internal long RevId;
        internal ulong Segment;

        public override bool Equals(object obj)
        {
            DataRequest other = (DataRequest)obj;

            return other.RevId == RevId && other.Segment == Segment;
        }

        public override int GetHashCode()
        {
            // Hashes the text form of the pair, so RevId 7 and Segment 2 hash the string "7@2",
            // and equal requests always share a hash.
            return (string.Concat(RevId, "@", Segment).GetHashCode());
        }
    }
}
