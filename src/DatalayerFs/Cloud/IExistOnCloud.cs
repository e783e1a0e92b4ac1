/*
 * Checks, per organization and repository, which of the given segments or revision ids exist on
 * the cloud, answering each query with a set.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;

namespace DatalayerFs.Cloud
{
    internal interface IExistOnCloud
    {
        HashSet<DataObjIdPlusSegment> GetExistingSegments(
            uint orgId,
            RepId repId,
            IList<DataObjIdPlusSegment> fileDatas);

        HashSet<long> GetExistingRevisions(
            uint orgId,
            RepId repId,
            IList<long> revIds);
    }
}
