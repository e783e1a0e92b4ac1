/*
 * Compares DataRequests by object id, segment and data type, and hashes them by object id alone.
 */
using System.Collections.Generic;

using Codice.CM.Data;

namespace DatalayerFs.Caches.Loaders
{
    internal class DataRequestEqualityComparer : IEqualityComparer<DataRequest>
    {
        public bool Equals(DataRequest x, DataRequest y)
        {
            if (x.objId != y.objId)
                return false;
            if (x.segment != y.segment)
                return false;
            return x.type == y.type;
        }

        public int GetHashCode(DataRequest obj)
        {
            // Requests that Equals treats as equal always share an object id, so their hashes
            // match; different segments of one object share a hash.
            return obj.objId.GetHashCode();
        }

        internal static DataRequestEqualityComparer Comparer = new DataRequestEqualityComparer();
    }
}
