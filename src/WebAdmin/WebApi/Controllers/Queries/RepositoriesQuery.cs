/*
 * Lists repositories and resolves repository IDs for the web API, running each server call under a
 * given SEID through AuthenticatedCall. The three list entry points differ only in organization
 * and identity: the caller's own SEID, the repository server owner, or the server owner as
 * resolved inside a named organization. GetAll fetches the repository list, resolves all owner
 * SEIDs to names in one batch through the injected resolver, and maps each repository to a
 * RepositoryModel. Single-repository lookups catch any exception, log its message as an error and
 * its stack trace at debug level, and return null or RepId.Invalid instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.LogWrapper;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public class RepositoriesQuery : IRepositoriesQuery
    {
        public RepositoriesQuery(ISeidNameResolver seidNameResolver)
        {
            mSeidNameResolver = seidNameResolver;
        }

        IEnumerable<RepositoryModel> IRepositoriesQuery.GetAllForUser(SEID seid)
        {
            return GetAll(string.Empty, seid);
        }

        IEnumerable<RepositoryModel> IRepositoriesQuery.GetAll()
        {
            // Lists with the repository server owner's identity and no organization.
            return GetAll(string.Empty, DataQueryFactory.GetOwnerQuery().GetRepositoryServerOwner());
        }

        IEnumerable<RepositoryModel> IRepositoriesQuery.GetAllForOrganization(string organization)
        {
            // The owner SEID is looked up inside the organization's context while running as
            // EVERYBODY_SEID, and is then used to list that organization's repositories.
            SEID seid = AuthenticatedCall.RunForOrganization(
                organization,
                SEIDConsts.EVERYBODY_SEID,
                DataQueryFactory.GetOwnerQuery().GetRepositoryServerOwner);

            return GetAll(organization, seid);
        }

        RepId IRepositoriesQuery.GetId(string repoName, SEID seid)
        {
            return GetRepositoryId(repoName, seid);
        }

        /// <summary>
        /// Returns null both when the call throws and when the handler itself returns null, so
        /// callers cannot tell the two apart.
        /// </summary>
        internal static RepositoryInfo GetRepositoryInfo(string repoName, SEID seid)
        {
            try
            {
                return AuthenticatedCall.Run(
                    seid,
                    () => GetRepositoryHandler().GetRepositoryInfo(repoName));
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Unable to retrieve repository '{0}' with seid '{1}': {2}",
                    repoName, seid, e.Message);

                mLog.DebugFormat(
                    "Stack trace:{0}{1}", System.Environment.NewLine, e.StackTrace);

                return null;
            }
        }

        private IEnumerable<RepositoryModel> GetAll(
            string organization, SEID seid)
        {
            // The repository list is enumerated twice below, once to collect owners and once for
            // the models.
            IEnumerable<RepositoryInfo> repositoryInfos = AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                () => GetRepositoryHandler().GetRepositoryList());

            // Owner names are resolved in one batch before mapping, so each model only does a
            // dictionary lookup.
            Dictionary<SEID, string> owners = mSeidNameResolver.ResolveSeidNames(
                organization,
                repositoryInfos.Select(repo => repo.Owner));

            // The Select is lazy: models are built when the caller enumerates the result, not when
            // this method returns.
            return repositoryInfos.Select(repo => new RepositoryModel
            {
                Id = repo.Id.ToString(),
                RepId = repo.Id,
                Name = repo.Name,
                Owner = owners[repo.Owner]
            });
        }

        private static RepId GetRepositoryId(string repoName, SEID seid)
        {
            try
            {
                RepositoryInfo repo = AuthenticatedCall.Run(
                    seid,
                    () => GetRepositoryHandler().GetRepositoryInfo(repoName));

                // A missing repository and a failed call both give RepId.Invalid.
                return repo != null ? repo.Id : RepId.Invalid;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Unable to retrieve ID for repository '{0}' with seid '{1}': {2}",
                    repoName, seid, e.Message);

                mLog.DebugFormat(
                    "Stack trace:{0}{1}", System.Environment.NewLine, e.StackTrace);

                return RepId.Invalid;
            }
        }

        /// <summary>
        /// The handler is looked up in the service registry on each call instead of being cached in
        /// a field.
        /// </summary>
        private static IRepositoryHandler GetRepositoryHandler()
        {
            return (IRepositoryHandler)ServiceGarage.Get().FindExternalService(
                "RepositoryHandler");
        }

        readonly ISeidNameResolver mSeidNameResolver;

        static readonly ILog mLog = LogManager.GetLogger("webui");
    }
}
