/*
 * Holds the git sync settings read from the config file: an author-to-email map, Git URLs of
 * submodules to ignore, names of xlinked repositories to ignore, and the list of repository
 * mappings. The parsers fill it through AddMailMapping, the two ignore adders, and the list
 * returned by GetRepositoryMappings. That list is the live field, so AddRange on it changes this
 * object. Lookups are linear scans or dictionary reads, and they return null when nothing matches.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync.Settings.Git
{
    public class GitConfig
    {
        public string GetMail(string author)
        {
            string mail;
            if (!mEmailsMapping.TryGetValue(author, out mail))
                return null;

            return mail;
        }

        public GitRepositoryMapping GetRepositoryMapping(
            string gitRepositoryUrl)
        {
            foreach(GitRepositoryMapping repMapping in mRepositoriesMapping)
            {
                // URLs compare with exact, case-sensitive string equality, and the first match in
                // list order is returned.
                if (repMapping.GitRepository.Url.Equals(gitRepositoryUrl))
                    return repMapping;
            }

            return null;
        }

        public GitRepositoryMapping GetRepositoryMapping(
            RepositorySpec plasticRepository)
        {
            foreach (GitRepositoryMapping repMapping in mRepositoriesMapping)
            {
                // Matching relies on RepositorySpec's Equals, and the first match in list order is
                // returned.
                if (repMapping.PlasticRepository.Equals(plasticRepository))
                    return repMapping;
            }

            return null;
        }

        public void AddXlinkedRepositoryToIgnore(string repName)
        {
            mXlinkedRepositoyToIgnore.Add(repName);
        }

        public void AddSubmoduleGitUrlToIgnore(string gitUrl)
        {
            mSubmodulesGitUrlToIgnore.Add(gitUrl);
        }

        public List<string> GetXlinkedRepositoryToIgnore()
        {
            return mXlinkedRepositoyToIgnore;
        }

        public List<string> GetSubmoduleGitUrlsToIgnore()
        {
            return mSubmodulesGitUrlToIgnore;
        }

        public List<GitRepositoryMapping> GetRepositoryMappings()
        {
            return mRepositoriesMapping;
        }

        internal void AddMailMapping(string author, string email)
        {
            // The first mapping for an author wins and later lines for the same author are
            // ignored, which also keeps Dictionary.Add from throwing on a duplicate key.
            if (GetMail(author) != null)
                return;

            mEmailsMapping.Add(author, email);
        }

        List<string> mSubmodulesGitUrlToIgnore = new List<string>();
        List<string> mXlinkedRepositoyToIgnore = new List<string>();
        Dictionary<string, string> mEmailsMapping = new Dictionary<string, string>();
        List<GitRepositoryMapping> mRepositoriesMapping = new List<GitRepositoryMapping>();
    }
}
