/*
 * Maps repositories to Git URLs and back for Xlink translation on the server. Initialize must run
 * first: it stores the server address and the base Git URL in shared static fields, and default
 * URLs are built from these. Build then reads the Git server configuration and creates a new
 * mapper and new ignore lists from it. It passes both to a GitXlinkTranslator for one repository.
 * The mapper prefers an explicit mapping from the configuration; otherwise it derives one by
 * convention, and it caches each answer per key.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.BaseCommands.Sync.Settings.Git;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.CM.Common;
using Codice.GitRepo.Config;

namespace Codice.GitRepo
{
    public class GitServerXlinkTranslator
    {
        public static void Initialize(string serverName, long plasticPort, bool bIsGitProtocol, long gitPort)
        {
            mPlasticServer = serverName + ":" + plasticPort;

            string protocol = bIsGitProtocol ? GIT_PROTOCOL : HTTP_PROTOCOL;

            mGitBaseUrl = protocol + serverName;

            bool bIsDefaultPort = bIsGitProtocol ?
                gitPort == 9418 : gitPort == 80;

            if (!bIsDefaultPort)
                mGitBaseUrl = mGitBaseUrl + ":" + gitPort;
        }

        public static GitXlinkTranslator Build(RepositoryInfo repInfo)
        {
            // The configuration is read again on every Build, and the static mapper and ignore
            // fields are replaced each time.
            GitServerConfData gitClientConf = GitServerConf.GetConfiguration();

            mInstance = new ServerXlinkRepositoryMapper(
                mGitBaseUrl, mPlasticServer, gitClientConf);

            mIgnoredEntries = new GitXlinkTranslator.IgnoredEntries();
            mIgnoredEntries.GitUrls = gitClientConf.SubmoduleUrlsToIgnore;
            mIgnoredEntries.RepNames = gitClientConf.XlinkReposToIgnore;

            return new GitXlinkTranslator(
                repInfo, mInstance, mIgnoredEntries);
        }

        static string mPlasticServer;
        static string mGitBaseUrl;
        static ServerXlinkRepositoryMapper mInstance;
        static GitXlinkTranslator.IgnoredEntries mIgnoredEntries;

        const string GIT_PROTOCOL = "git://";
        const string HTTP_PROTOCOL = "http://";

        class ServerXlinkRepositoryMapper : GitXlinkTranslator.IRepositoryMapper
        {
            internal ServerXlinkRepositoryMapper(
                string gitBaseUrl, string plasticServer, GitServerConfData config)
            {
                mGitBaseUrl = gitBaseUrl;
                mPlasticServer = plasticServer;
                mConfig = config;
            }

            public GitRepositoryMapping GetRepositoryMapping(RepositorySpec repSpec)
            {
                lock (mLock)
                {
                    if (mRepSpecMapping.ContainsKey(repSpec))
                        return mRepSpecMapping[repSpec];

                    GitRepositoryMapping result =
                        GetRepositoryMappingFromConfig(mConfig, repSpec);

                    if (result == null)
                    {
                        string gitUrl = mGitBaseUrl + "/" + repSpec.Name;
                        result = BuildRepositoryMapping(repSpec, gitUrl);
                    }

                    mRepSpecMapping.Add(repSpec, result);
                    return result;
                }
            }

            /// <summary>
            /// This lookup keeps its own cache, separate from the spec cache, so one mapping may
            /// end up stored under both kinds of key. A null URL returns null before the dictionary
            /// is touched, because Dictionary throws on a null key.
            /// </summary>
            public GitRepositoryMapping GetRepositoryMapping(string gitUrl)
            {
                lock (mLock)
                {
                    if (gitUrl == null)
                        return null;

                    if (mGitUrlMappings.ContainsKey(gitUrl))
                        return mGitUrlMappings[gitUrl];

                    GitRepositoryMapping result =
                        GetRepositoryMappingFromConfig(mConfig, gitUrl);

                    if (result == null)
                    {
                        RepositorySpec repSpec =
                            BuildRepSpecFromGitUrl(gitUrl);

                        result = BuildRepositoryMapping(repSpec, gitUrl);
                    }

                    mGitUrlMappings.Add(gitUrl, result);
                    return result;
                }
            }

            /// <summary>
            /// Uses an exact string comparison, and the first configured mapping whose Git URL
            /// equals gitUrl is returned. A trailing slash or a different scheme therefore misses
            /// and falls back to the derived mapping.
            /// </summary>
            static GitRepositoryMapping GetRepositoryMappingFromConfig(
                GitServerConfData config, string gitUrl)
            {
                foreach (GitRepositoryMapping repositoryMapping in config.RepositoryMappings)
                {
                    if (repositoryMapping.GitRepository.Url.Equals(gitUrl))
                        return repositoryMapping;
                }

                return null;
            }

            static GitRepositoryMapping GetRepositoryMappingFromConfig(
                GitServerConfData config, RepositorySpec repSpec)
            {
                foreach (GitRepositoryMapping repositoryMapping in config.RepositoryMappings)
                {
                    if (repositoryMapping.PlasticRepository.Equals(repSpec))
                        return repositoryMapping;
                }

                return null;
            }

            RepositorySpec BuildRepSpecFromGitUrl(string gitUrl)
            {
                int beginHost = gitUrl.IndexOf("//");
                int endHost = gitUrl.IndexOf("/", beginHost != -1 ? beginHost + 2 : 0);

                string repName = gitUrl.Substring(endHost + 1);
                RepositorySpec result = new RepositorySpec();
                result.Name = repName;
                result.Server = mPlasticServer;
                return result;
            }

            GitRepositoryMapping BuildRepositoryMapping(RepositorySpec repSpec, string gitUrl)
            {
                GitRepositoryMapping result = new GitRepositoryMapping();
                // Derived mappings are relative-server and writable; only the skip-unresolved
                // setting comes from the configuration.
                result.bIsRelativeServer = true;
                result.bIsWritable = true;
                result.PlasticRepository = repSpec;
                result.GitRepository = new Repository(gitUrl);
                result.bSkipUnresolvedXlinks = mConfig.SkipUnresolvedXlink;
                return result;
            }

            Dictionary<RepositorySpec, GitRepositoryMapping> mRepSpecMapping =
                new Dictionary<RepositorySpec, GitRepositoryMapping>();

            Dictionary<string, GitRepositoryMapping> mGitUrlMappings =
                new Dictionary<string, GitRepositoryMapping>();

            string mGitBaseUrl;
            string mPlasticServer;
            GitServerConfData mConfig;

            /// <summary>
            /// One lock guards both caches, so the check-then-add in each lookup cannot race with
            /// another thread adding the same key.
            /// </summary>
            object mLock = new object();
        }
    }
}
