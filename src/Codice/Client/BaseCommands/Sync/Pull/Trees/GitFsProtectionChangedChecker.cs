/*
 * Reports whether a Git regular file's mode disagrees with the mode implied by the matching
 * Plastic node's protection. Directories, symlinks and links always count as unchanged; for
 * example, a group-writable Plastic file against a Git executable mode reports a change.
 */
using Codice.Client.BaseCommands.Import;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    internal static class GitFsProtectionChangedChecker
    {
        internal static bool IsFsProtectionChanged(
            Codice.Foreign.TreeForeignNode gitNode,
            Codice.CM.Common.Tree.TreeNode plasticNode)
        {
            if (gitNode.IsDirectory || gitNode.IsSymlink || gitNode.IsLink)
                return false;

            Codice.Foreign.TreeForeignNode.Mode expectedGitMode =
                GitFsProtectionConverter.GetForeignModeForRegularFile(
                    plasticNode.ItemFSProtection);

            return expectedGitMode != gitNode.Type;
        }
    }
}
