/*
 * Loads the TreeNode for a changeset id.
 */
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Import
{
    public interface ITreeLoader
    {
        TreeNode LoadTree(long csId);
    }
}
