/*
 * Holds lowercase string constants that name foreign version control sources for sync.
 */
namespace Codice.Client.BaseCommands.Sync
{
    internal static class ForeignSource
    {
        internal const string GIT = "git";
        internal const string SVN = "svn";
        internal const string TFS = "tfs";
        internal const string P4 = "p4";
    }
}
