/*
 * Accepts merge links, cherry-pick links, subtractive cherry-pick links and changesets added at
 * run time.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Merge
{
    public interface IDynamicMergeInfoProvider
    {
        void AddMergeLink(MergeLink link);
        void AddCherryPickMergeLink(MergeLink link);
        void AddCherryPickSubtractiveLink(MergeLink link);

        void AddCset(MergeChangeset cset);
    }
}
