/*
 * Translates between xlinks and Git submodule entries. Each xlink or submodule is first checked
 * against the ignore lists and then resolved to a GitRepositoryMapping through IRepositoryMapper.
 * An ignored entry yields a null mapping, which most public methods turn into a null result;
 * IsSameTargetRepository returns true instead. A non-ignored entry with no mapping throws.
 * Changeset and commit conversion is delegated to one IRepositoryTranslator per mapping, built on
 * first use and cached in mTranslators, and ConfigRepositoryMapper supplies mappings from a
 * GitConfig.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Client.BaseCommands.Sync.Settings.Git;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.Foreign;
using Codice.Foreign.Git.Submodules;

namespace Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators
{
    public class GitXlinkTranslator : IGitXlinkTranslator, GitXlinkPusher.ITranslator
    {
        /// <summary>
        /// Either list may be null, meaning nothing of that kind is ignored; GitUrls must match a
        /// submodule URL exactly and RepNames is compared with the repository name only.
        /// </summary>
        public class IgnoredEntries
        {
            public List<string> GitUrls;
            public List<string> RepNames;
        }

        public interface IRepositoryMapper
        {
            GitRepositoryMapping GetRepositoryMapping(RepositorySpec repSpec);
            GitRepositoryMapping GetRepositoryMapping(string gitUrl);
        }

        public GitXlinkTranslator(
            RepositoryInfo repInfo,
            IRepositoryMapper repoMapper,
            IgnoredEntries ignoredEntries)
        {
            mRepInfo = repInfo;
            mRepositoryMapper = repoMapper;
            mIgnoreEntries = ignoredEntries;
        }

        public string GetForeignRepositoryUrl(Xlink xlink)
        {
            GitRepositoryMapping mapping = GetRepositoryMapping(xlink);

            if (mapping == null)
                return null;

            return mapping.GitRepository.Url;
        }

        public TreeForeignXlink GetForeignXlinkNode(
            Xlink xlink, string rootRepName, long rootCset)
        {
            GitRepositoryMapping mapping = GetRepositoryMapping(xlink);

            // Ignored xlink
            if (mapping == null)
                return null;

            IRepositoryTranslator translator = GetRepositoryTranslator(mapping);

            string commit = translator.GetChangesetCommit(
                xlink.ChangesetGuid, rootRepName, rootCset);

            // RepositoryTranslator returns null when the target changeset was skipped as
            // unresolved, and then no submodule node is produced.
            if (ForeignRevision.IsNullOrEmpty(commit))
                return null;

            return new TreeForeignXlink(
                    commit,
                    xlink.Name,
                    mapping.GitRepository.Url);
        }

        public Xlink GetNewXlink(TreeForeignXlink foreignXlink)
        {
            GitRepositoryMapping mapping = GetRepositoryMapping(foreignXlink);

            // Ignored xlink
            if (mapping == null)
                return null;

            Guid targetCsetGuid = GetCommitChangeset(mapping, foreignXlink.Revision);

            Xlink result = BuildNewXlink(
                foreignXlink.Name, targetCsetGuid, mapping);

            return result;
        }

        /// <summary>
        /// The mapping comes from the foreign target URL when present, else from the parent xlink.
        /// The result clones the parent and changes only the target changeset, so name, repository
        /// and flags are kept.
        /// </summary>
        public Xlink GetEditedXlink(TreeForeignXlink foreignXlink, Xlink parent)
        {
            GitRepositoryMapping mapping = GetEditedXlinkMapping(
                foreignXlink, parent);

            // Ignored xlink
            if (mapping == null)
                return null;

            // IsSameTargetRepository performs the same repository check and returns the answer
            // instead of asserting.
            CmAssert.AssertTrue(
                IsSameRepository(mapping, parent),
                "A Xlink cannot be edited to point to a different repository.");

            Guid targetCsetGuid = GetCommitChangeset(mapping, foreignXlink.Revision);

            Xlink result = parent.CloneXlink();
            result.ChangesetGuid = targetCsetGuid;
            return result;
        }

        public bool IsSameTargetRepository(TreeForeignXlink foreignXlink, Xlink xlink)
        {
             GitRepositoryMapping mapping = GetEditedXlinkMapping(
                foreignXlink, xlink);

            // An ignored target counts as the same repository.
            if (mapping == null)
                return true;

            return IsSameRepository(mapping, xlink);
        }

        /// <summary>
        /// Linear search of the cache comparing mappings with ==; a miss builds an initialized
        /// RepositoryTranslator and caches it for later calls.
        /// </summary>
        protected virtual IRepositoryTranslator GetRepositoryTranslator(
            GitRepositoryMapping mapping)
        {
            foreach (IRepositoryTranslator repTranslator in mTranslators)
            {
                if (repTranslator.Mapping == mapping)
                    return repTranslator;
            }

            RepositoryTranslator result = RepositoryTranslator.Build(mapping);
            mTranslators.Add(result);
            return result;
        }

        bool IsSameRepository(
           GitRepositoryMapping mapping, Xlink parent)
        {
            RepositorySpec parentRepSpec = XlinkResolver.Get().GetValidRepositorySpec(
                parent, mRepInfo);

            return parentRepSpec.Equals(mapping.PlasticRepository);
        }

        /// <summary>
        /// The new xlink gets a fresh GUID, is rooted at "/", points at the mapped repository's
        /// name and server, and takes its relative-server and writable flags from the mapping.
        /// </summary>
        static Xlink BuildNewXlink(string name, Guid csetGuid, GitRepositoryMapping mapping)
        {
            Xlink result = new Xlink();
            result.GUID = Guid.NewGuid();
            result.Root = "/";
            result.Name = name;
            result.ChangesetGuid = csetGuid;
            result.RelativeServer = mapping.bIsRelativeServer;

            result.RepSpec = new RepositorySpec();
            result.RepSpec.Name = mapping.PlasticRepository.Name;
            result.RepSpec.Server = mapping.PlasticRepository.Server;

            result.Writable = mapping.bIsWritable;

            return result;
        }

        GitRepositoryMapping GetEditedXlinkMapping(
            TreeForeignXlink foreignXlink, Xlink parent)
        {
            if (!string.IsNullOrEmpty(foreignXlink.TargetUrl))
                return GetRepositoryMapping(foreignXlink);

            return GetRepositoryMapping(parent);
        }

        /// <summary>
        /// The spec is resolved relative to this repository and checked against the ignore list by
        /// name before the mapper is asked; a missing mapping throws with the spec and the config
        /// file path.
        /// </summary>
        GitRepositoryMapping GetRepositoryMapping(Xlink xlink)
        {
            RepositorySpec repSpec = XlinkResolver.Get().GetValidRepositorySpec(
                xlink, mRepInfo);

            // Ignored xlink
            if (IsIgnored(repSpec))
                return null;

            GitRepositoryMapping mapping =
                mRepositoryMapper.GetRepositoryMapping(repSpec);

            if (mapping != null)
                return mapping;

            throw new CmClientException(
                "BISYNC_MISSING_SUBMODULE_CONFIGURATION",
                repSpec,
                Codice.Client.BaseCommands.Sync.Settings.Git.GitConfigManager.GetConfigFile());
        }

        Guid GetCommitChangeset(GitRepositoryMapping mapping, string commit)
        {
            IRepositoryTranslator translator = GetRepositoryTranslator(mapping);

            return translator.GetCommitChangeset(commit);
        }

        GitRepositoryMapping GetRepositoryMapping(TreeForeignXlink foreignXlink)
        {
            // Ignored xlink
            if (IsIgnored(foreignXlink.TargetUrl))
                return null;

            GitRepositoryMapping mapping =
                mRepositoryMapper.GetRepositoryMapping(foreignXlink.TargetUrl);

            if (mapping != null)
                return mapping;

            throw new CmClientException(
                "BISYNC_MISSING_SUBMODULE_CONFIGURATION",
                foreignXlink.TargetUrl,
                Codice.Client.BaseCommands.Sync.Settings.Git.GitConfigManager.GetConfigFile());
        }

        /// <summary>
        /// A null URL is treated as ignored, so GetRepositoryMapping returns null without asking
        /// the mapper.
        /// </summary>
        bool IsIgnored(string gitUrl)
        {
            if (gitUrl == null)
                return true;

            if (mIgnoreEntries == null ||
                mIgnoreEntries.GitUrls == null)
                return false;

            return mIgnoreEntries.GitUrls.Contains(gitUrl);
        }

        bool IsIgnored(RepositorySpec repSpec)
        {
            if (mIgnoreEntries == null ||
                mIgnoreEntries.RepNames == null)
                return false;

            return mIgnoreEntries.RepNames.Contains(repSpec.Name);
        }

        RepositoryInfo mRepInfo;
        protected IgnoredEntries mIgnoreEntries;
        protected IRepositoryMapper mRepositoryMapper;
        protected IList<IRepositoryTranslator> mTranslators = new List<IRepositoryTranslator>();
    }

    /// <summary>
    /// Answers both mapping lookups straight from a GitConfig.
    /// </summary>
    public class ConfigRepositoryMapper : GitXlinkTranslator.IRepositoryMapper
    {
        public ConfigRepositoryMapper(GitConfig config)
        {
            mGitConfig = config;
        }

        public GitRepositoryMapping GetRepositoryMapping(RepositorySpec repSpec)
        {
            return mGitConfig.GetRepositoryMapping(repSpec);
        }

        public GitRepositoryMapping GetRepositoryMapping(string gitUrl)
        {
            return mGitConfig.GetRepositoryMapping(gitUrl);
        }

        GitConfig mGitConfig;
    }
}
