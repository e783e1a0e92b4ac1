/*
 * Holds the owner type choice between a commit's author and its committer.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync
{
    public static class SyncCommit
    {
        public enum PlasticOwnerType
        {
            Author,
            Committer
        }
    }
}
