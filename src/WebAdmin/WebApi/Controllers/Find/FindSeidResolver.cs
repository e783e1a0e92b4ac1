/*
 * Answers user lookups for a search on behalf of one fixed SEID. The current user is that SEID
 * itself, and name lookups go to the server's security handler inside an AuthenticatedCall made
 * with the same SEID.
 */
using Codice.CM.Common;
using static Codice.CM.Common.AttributeChecker;
using Codice.CM.Interfaces;
using Codice.CM.Server;

namespace WebAdmin.WebApi.Controllers.Find
{
    class FindSeidResolver : ISeidResolver
    {
        internal FindSeidResolver(SEID seid)
        {
            mSeid = seid;
        }

        SEID ISeidResolver.GetCurrentUser()
        {
            return mSeid;
        }

        SEID ISeidResolver.GetSEIDFromName(string userName)
        {
            // Running under mSeid gives the lookup a call context that carries that user's
            // credentials.
            return Queries.AuthenticatedCall.Run(
                mSeid,
                delegate ()
                {
                    return GetSecurityHandler().GetSEIDFromName(userName, false);
                });
        }

        private static ISecurityHandler GetSecurityHandler()
        {
            return (ISecurityHandler)ServiceGarage.Get().FindExternalService("SecurityHandler");
        }

        readonly SEID mSeid;
    }
}
