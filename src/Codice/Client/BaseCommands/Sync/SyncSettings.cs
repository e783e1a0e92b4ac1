/*
 * Holds the options of one synchronization with a foreign repository, with defaults for fields
 * left unset, plus a DiffOptions class of matching thresholds. Settings can be compared with
 * stored ones, and can take over their repository, root path and last synced positions.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync
{
    public class SyncSettings
    {
        public string Type;
        public string RootPath = string.Empty;
        public System.Guid LastSyncedCset = System.Guid.Empty;
        public int LastForeignCset = -1;
        public string User = string.Empty;
        public string Password = string.Empty;
        public string AutoLinkedCommentFormat = Localization.GetString("BISYNC_AUTO_LINKED_COMMENT_FORMAT");
        public SyncCommit.PlasticOwnerType OwnerType = SyncCommit.PlasticOwnerType.Committer;
        public string CommentSeparator = System.Environment.NewLine + System.Environment.NewLine;
        public int LastRevisionToPull = -1;
        public bool bDontCheckMultiHead;
        public bool bBypassMetadataToComment;
        public bool bContinueOnP4Error;
        public bool bIsCaseInsensitive;
        public bool bIncludeTrace;
        public string ExcludedFoldersFile;
        public string CustomTmpWkPath;
        public bool bDontRemoveWorkspace;
        public DiffOptions DiffOptions = new DiffOptions();

        public Repository Repository { get { return mRepository; } }
        /// <summary>
        /// Empty when no repository has been set.
        /// </summary>
        public string Url
        {
            get
            {
                if (mRepository != null)
                    return mRepository.Url;

                return string.Empty;
            }
        }

        public bool TryCreateRepoIfEmpty { get; set; }
        public string CreateEmptyRepoOwner { get; set; }

        public bool IsUnityCollaborateSync { get; set; }

        public string LocalGitRepositoryPath { get; set; }

        public string GoogleCloudBucket { get; set; }
        public string GoogleCloudIdentityFile { get; set; }

        public string RepositoryGuid { get; set; }

        public string TempPath { get; set; }

        public int MaxConcurrentDownloads { get; set; }

        public SyncSettings()
        {
        }

        public SyncSettings(string repository)
        {
            mRepository = new Repository(repository);
        }

        /// <summary>
        /// Matches on type, repository name without protocol, and root path. The root paths are
        /// compared without regard to case when the argument's bIsCaseInsensitive is set. No other
        /// fields are compared.
        /// </summary>
        public bool SameSettings(SyncSettings settings)
        {
            if (this.Type != settings.Type)
                return false;

            if (!this.Repository.Equals(settings.Repository))
                return false;

            StringComparison comparisonType = settings.bIsCaseInsensitive ?
                StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            if (!this.RootPath.Equals(settings.RootPath, comparisonType))
                return false;

            return true;
        }

        /// <summary>
        /// Copies only the repository, the root path and both last-synced markers; every other
        /// field keeps its current value.
        /// </summary>
        public void ReuseStoredSettings(SyncSettings settings)
        {
            mRepository = settings.Repository;
            RootPath = settings.RootPath;
            LastSyncedCset = settings.LastSyncedCset;
            LastForeignCset = settings.LastForeignCset;
        }

        public void SetRepositoryFromString(string repositoryUrl)
        {
            mRepository = new Repository(repositoryUrl);
        }

        Repository mRepository;
    }

    /// <summary>
    /// The default size limit for text matching, 512000 bytes, is 500 KiB.
    /// </summary>
    public class DiffOptions
    {
        public double TxtMatchingAllowedChangesPerUnit = 0.2;
        public double BinMatchingAllowedChangesPerUnit = 0.1;
        public double DirMatchingAllowedChangesPerUnit = 0.4;
        public long TxtMatchingMaxAllowedSizeInBytes = 512000;
    }
}
