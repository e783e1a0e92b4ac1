/*
 * Holds the attribute name "git-repo-sync" as a shared constant.
 */
namespace Codice.CM.Common.Sync
{
    public static class SyncConstants
    {
        public const string GitSyncAttributeName = "git-repo-sync";
    }
}
