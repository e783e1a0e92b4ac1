/*
 * Pairs a Git repository with its PlasticRepository spec and flags; GitRepositoryMappingParser
 * sets only bIsWritable and bIsRelativeServer.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync.Settings.Git
{
    public class GitRepositoryMapping
    {
        public Repository GitRepository;
        public RepositorySpec PlasticRepository;
        public bool bIsRelativeServer;
        public bool bIsWritable;
        public bool bSkipUnresolvedXlinks;
    }
}
