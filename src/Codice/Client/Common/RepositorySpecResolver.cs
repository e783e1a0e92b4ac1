/*
 * Fetches repository info for a spec from the spec's server, inside a non-transactional call
 * context that the finally block ends even on failure. The returned info gets the spec's server
 * set explicitly, so it carries the server the caller named.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.Common
{
    public class RepositorySpecResolver : IRepositorySpecResolver
    {
        public RepositoryInfo GetRepInfo(RepositorySpec repSpec)
        {
            CmCallContext ctx = CmConnection.Get().BeginNonTransactionCall();
            try
            {
                IRepositoryHandler repObj =
                    CmConnection.Get().GetRepositoryHandler(repSpec.Server);
                RepositoryInfo repInfo = repObj.GetRepositoryInfo(repSpec.Name);
                repInfo.SetExplicitServer(repSpec.Server);
                return repInfo;
            }
            finally
            {
                CmConnection.Get().EndNonTransactionCall(ctx);
            }
        }
    }
}
