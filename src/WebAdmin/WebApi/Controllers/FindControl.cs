/*
 * Runs a text find query against one repository and returns the matched objects together with
 * their object type. The query string is parsed with a SEID-aware resolver and its specs are
 * resolved against the repository. Only then is it executed through the server's item handler
 * under the caller's SEID. A failed resolution or a null result gives null, which callers treat as
 * an empty result.
 */
using System;
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Client.BaseCommands.Find;
using Codice.CM.Interfaces;
using Codice.CM.Server;

using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.WebApi.Controllers
{
    internal static class FindControl
    {
        internal class Result
        {
            internal readonly EnumQueryObjectType Type;
            internal readonly IList QueryResult;

            internal Result(EnumQueryObjectType type, IList result)
            {
                Type = type;
                QueryResult = result;
            }
        }

        internal static Result Find(RepId repId, string repName, string queryStr, string customDateFormat, SEID seid)
        {
            // So far, the user is not forced to add "find " before the typed query.
            if(!queryStr.StartsWith("find "))
            {
                // For example, "branch where name='main'" becomes "find branch where name='main'".
                // The check is case-sensitive and needs the trailing space.
                queryStr = "find " + queryStr;
            }

            var query = FindQueryParser.Parse(queryStr, new WebAdmin.WebApi.Controllers.Find.FindSeidResolver(seid), customDateFormat);

            var server = ServerSettings.Get().GetFullServer();
            var specGenerator = new WebAdmin.WebApi.Controllers.Find.FindSpecGenerator(repName, server);
            var specResolver = new WebAdmin.WebApi.Controllers.Find.FindSpecResolver(repId, seid);

            if (!QuerySemanticManager.DoResolutionBasedInRepositoryInfo(
               query, queryStr, specGenerator, specResolver))
                return null;

            object queryResult = AuthenticatedCall.Run<object>(
                seid, () => GetItemHandler().ExecuteSimpleQuery(repId, query));

            if (queryResult == null)
                return null;

            // Changeset, marker and revision queries return wrapper arrays, so their Data is
            // unwrapped. Any other object type's result is cast to IList as returned.
            if (query.ObjectType == EnumQueryObjectType.Changeset)
                queryResult = ((ChangesetExtendedInfoArray)queryResult).Data;

            if (query.ObjectType == EnumQueryObjectType.Marker)
                queryResult = ((MarkerExtendedInfoArray)queryResult).Data;

            if (query.ObjectType == EnumQueryObjectType.Revision)
                queryResult = ((RevisionInfoArray)queryResult).Data;

            return new Result(query.ObjectType, (IList)queryResult);
        }

        private static IItemHandler GetItemHandler()
        {
            return (IItemHandler)ServiceGarage.Get().FindExternalService(
                        "ItemHandler");
        }
    }
}
