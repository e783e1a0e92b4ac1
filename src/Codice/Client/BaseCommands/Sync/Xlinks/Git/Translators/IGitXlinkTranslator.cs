/*
 * Converts foreign xlink tree nodes into new Xlinks or into Xlinks edited from a parent, and
 * converts Xlinks back into nodes under a root repository and changeset. It also checks whether
 * both point at the same target repository.
 */
using Codice.CM.Common.Tree;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators
{
    public interface IGitXlinkTranslator
    {
        Xlink GetNewXlink(TreeForeignXlink foreignXlink);
        Xlink GetEditedXlink(
            TreeForeignXlink foreignXlink, Xlink parent);
        TreeForeignXlink GetForeignXlinkNode(
            Xlink xlink, string rootRepName, long rootCset);
        bool IsSameTargetRepository(
            TreeForeignXlink foreignXlink, Xlink xlink);
    }
}
