/*
 * Resolves a changeset GUID to its numeric ID by asking the repository's server, inside a
 * non-transactional call context that the finally block ends on success and on throw. A missing
 * changeset becomes a CmException with key CHANGESET_DOESNTEXIST.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class ChangesetGuidResolver : IChangesetGuidResolver
    {
        public long GetChangesetId(RepositoryInfo repInfo, Guid csetGuid)
        {
            CmCallContext ctx = CmConnection.Get().BeginNonTransactionCall(); 
            try
            {
                ChangesetInfo cset = CmConnection.Get().
                    GetItemHandler(repInfo.Server).
                    GetChangesetInfo(repInfo.Id, csetGuid);

                if (cset == null)
                    throw new CmException("CHANGESET_DOESNTEXIST", 
                        GetCsetSpec(repInfo, csetGuid));

                return cset.ChangesetId;
            }
            finally
            {
                CmConnection.Get().EndNonTransactionCall(ctx);
            }
        }

        string GetCsetSpec(RepositoryInfo repInfo, Guid csetGuid)
        {
            // Builds the spec shown in that error; for example GUID g, repository code and server
            // main give "g@code@main".
            return string.Format("{0}@{1}@{2}",
                csetGuid.ToString(), repInfo.Name, repInfo.Server);
        }
    }
}
