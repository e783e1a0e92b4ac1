/*
 * Entry point of the git server: the static configuration set once through Init, InitStorageFolder
 * and InitDiffOptions is reused by every request. Serve and ServeRPC handle a protocol stream or
 * an HTTP request and set up a call context as the configured server user. They give GitServer the
 * LookupPlasticRepository callback, which maps the request path to an exported repository and
 * wraps it in a new RepositoryProxy. CheckRepositoryPermissions instead validates a caller's
 * credentials and reads the repository info under that identity.
 */
using System;
using System.IO;
using System.Net;

using LibGit2Sharp;

using Codice.Utils;
using Codice.Client.Commands;
using Codice.Client.BaseCommands.Sync;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.Server;

using Codice.GitRepo.Config;

namespace Codice.GitRepo
{
    public class Server
    {
        /// <summary>
        /// MinorRevision is the low 16 bits of the assembly's revision number, and every call
        /// context receives it as the full version.
        /// </summary>
        static short mAssemblyVersion =
            typeof (Server).Assembly.GetName().Version.MinorRevision;

        static SEIDWorkingMode mServerSEIDWorkingMode;
        static ISecurityHandler mSecurityHandler;
        static SEID mCurrentUser;
        static string mOrganizationName;

        static DiffOptions mDiffOptions = new DiffOptions();

        /// <summary>
        /// Must run before serving: the user, working mode, security handler and organization
        /// stored here feed every call context and credential check.
        /// </summary>
        public static void Init (
            string localServer, SEID user, string organization,
            SEIDWorkingMode workingMode, ISecurityHandler securityHandler)
        {
            mServerSEIDWorkingMode = workingMode;
            mSecurityHandler = securityHandler;
            mCurrentUser = user;
            mOrganizationName = organization;

            UserInfo.Initialize(user, securityHandler);
            RepositorySpecResolverProvider.Set(new RepositorySpecResolver());
            ChangesetGuidResolverProvider.Set(new ChangesetGuidResolver());
        }

        public static void InitStorageFolder(string folder)
        {
            SyncStorageFolder.SetStorageFolder(folder);
        }

        /// <summary>
        /// Changes mDiffOptions, which LookupPlasticRepository passes to each new proxy.
        /// </summary>
        public static void InitDiffOptions(
            long txtMatchingMaxSizeInBytes)
        {
            mDiffOptions.TxtMatchingMaxAllowedSizeInBytes =
                txtMatchingMaxSizeInBytes;
        }

        internal static void Serve(Stream readstream, Stream writestream, string clientAddress)
        {
            // Elapsed milliseconds are measured with TickCount and logged in the finally block, so
            // failed calls are logged too.
            int t0 = Environment.TickCount;
            CallLog.StartGitServerMethod(clientAddress);
            try
            {
                InitCallContext();
                GitServer.Serve(readstream, writestream, LookupPlasticRepository);
            }
            finally
            {
                CallLog.EndMethod(0, "git", 0, 0, 0, 0, Environment.TickCount - t0, 0);
            }
        }

        internal static void ServeRPC(Stream readstream, HttpListenerResponse response, string verb, string query, string host)
        {
            int t0 = Environment.TickCount;
            CallLog.StartGitServerMethod(host);
            try
            {
                InitCallContext();
                // The callback lets GitServer set the HTTP content type on the response.
                GitServer.ServeRPC(readstream, response.OutputStream, LookupPlasticRepository, 
                                   (string ct) => { response.ContentType = ct; }, verb, query, host);
            }
            finally
            {
                CallLog.EndMethod(0, "http", 0, 0, 0, 0, Environment.TickCount - t0, 0);
            }
        }

        /// <summary>
        /// The check rests on GetRepositoryInfo running with the validated user's credentials; its
        /// result is discarded, and the context is cleaned even when the call throws.
        /// </summary>
        internal static void CheckRepositoryPermissions(string repName, ValidateUser.User user)
        {
            SEID seid = ValidateUser.Validate(
                user, mServerSEIDWorkingMode, mSecurityHandler);

            InitCallContext(seid);

            try
            {
                IRepositoryHandler repositoryHandler = ServiceHandlers.GetRepositoryHandler();
                repositoryHandler.GetRepositoryInfo(repName);
            }
            finally {
                CmCallContext.Current.Clean();
            }
        }

        /// <summary>
        /// Drops the first character, so /repo gives repo; an empty path makes Substring throw.
        /// </summary>
        internal static string GetRepositoryNameFromRequest(string path)
        {
            return path.Substring(1);
        }

        /// <summary>
        /// Requests run as the configured server user, with the context set to import mode.
        /// </summary>
        internal static void InitCallContext()
        {
            InitCallContext(mCurrentUser);
            CmCallContext.Current.SetImportCtx();
        }

        /// <summary>
        /// Each call starts from an empty context, so nothing from an earlier call carries over;
        /// the organization is set only when one is configured.
        /// </summary>
        static void InitCallContext(Codice.CM.Common.SEID seid)
        {
            CmCallContext.Current.SetNewEmptyCallContext(string.Empty);
            CmCallContext.Current.SetFullVersion(mAssemblyVersion);

            if (!string.IsNullOrEmpty(mOrganizationName))
            {
                CmCallContext.Current.SetOrganization(mOrganizationName);
            }

            CmCallContext.Current.SetCredentials(new Credentials(seid, mServerSEIDWorkingMode));
        }

        /// <summary>
        /// The exported check comes before the repository lookup, so a repository missing from the
        /// configuration is refused even if it exists.
        /// </summary>
        static IRepositoryProxy LookupPlasticRepository(string path, GitServerMode mode, string host)
        {
            string repositoryName = GetRepositoryNameFromRequest(path);

            GitServerConfData gitServerConf = GitServerConf.GetConfiguration();

            if (!gitServerConf.IsExported(repositoryName))
                throw new Exception(string.Format(
                    "Repository '{0}' was not exported",
                    repositoryName));

            IRepositoryHandler repHandler = ServiceHandlers.GetRepositoryHandler();
            RepositoryInfo repInfo = repHandler.GetRepositoryInfo(repositoryName);

            if (repInfo == null)
                throw new Exception(string.Format(
                    "Repository '{0}' was not found", repositoryName));

            return new RepositoryProxy(
                repInfo, GitServerXlinkTranslator.Build(repInfo), mDiffOptions);
        }
    }
}
