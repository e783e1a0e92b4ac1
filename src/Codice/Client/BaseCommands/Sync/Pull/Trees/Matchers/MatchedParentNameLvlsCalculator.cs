/*
 * Counts how many consecutive ancestor levels of a deleted node and an added node have equal
 * names, walking both parent chains upward in step. Counting stops at the first name that differs,
 * when either chain runs out, or once lvlsToMatch is reached.
 */
using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class MatchedParentNameLvlsCalculator
    {
        internal static int GetMatchedParentNameLvls(
            TreeChangedNode deleted, TreeChangedNode added, int lvlsToMatch)
        {
            int matchedLvls = 0;
            // Example with lvlsToMatch 3: for parents util/src and util/lib, util matches and the
            // count becomes 1; then src differs from lib, so 1 is returned.
            for (TreeChangedNode deletedAscendant = deleted.Parent,
                    addedAscendant = added.Parent;
                 deletedAscendant != null &&
                    addedAscendant != null &&
                    matchedLvls < lvlsToMatch;
                 matchedLvls++,
                    deletedAscendant = deletedAscendant.Parent,
                    addedAscendant = addedAscendant.Parent)
            {
                if (deletedAscendant.Name != addedAscendant.Name)
                    return matchedLvls;
            }

            return matchedLvls;
        }
    }
}
