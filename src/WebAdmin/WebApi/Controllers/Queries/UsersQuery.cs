/*
 * Answers user-name queries by handing the SEID to its own SeidNameResolver, whose name cache
 * lasts as long as this object.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public class UsersQuery : IUsersQuery
    {
        string IUsersQuery.GetName(SEID seid)
        {
            return mSeidNameResolver.ResolveSeidName(seid);
        }

        readonly SeidNameResolver mSeidNameResolver = new SeidNameResolver();
    }
}
