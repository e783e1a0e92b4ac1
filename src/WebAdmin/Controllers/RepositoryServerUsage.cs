/*
 * Reports whether the server is already in use, meaning at least one repository has more than one
 * changeset. HasUsage runs the whole check inside TransactedCall.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using System.Collections.Generic;
using System.Linq;

namespace WebAdmin.Controllers
{
    internal static class RepositoryServerUsage
    {
        internal static bool HasUsage()
        {
            return TransactedCall.Execute(delegate()
            {
                return AnyHasChangesets(GetAllRepos());
            });
        }

        static IEnumerable<RepositoryInfo> GetAllRepos()
        {
            return RepositoryQueryFactory.Get().GetAllRepositories();
        }

        static bool AnyHasChangesets(IEnumerable<RepositoryInfo> repoList)
        {
            IDataQuery dataQuery = DataQueryFactory.Get();
            return repoList.Any(delegate(RepositoryInfo repo)
            {
                // A count of exactly 1 is not usage and 2 or more is. Any stops at the first
                // match, so the remaining repositories are not counted.
                return dataQuery.GetChangesetsCount(repo.Id) > 1;
            });
        }
    }
}
