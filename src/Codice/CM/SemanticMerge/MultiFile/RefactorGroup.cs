using System.Collections.Generic;

namespace Codice.CM.SemanticMerge.MultiFile
{
    /// <summary>
    /// The item ids are the contributors combined into one multi-file diff, all in a single
    /// language.
    /// </summary>
    public class RefactorGroup
    {
        // these are the item ids of the contributors comming from the original source project
        public List<long> ItemIds { get { return mItemIds; } }
        public Codice.Tree.Language Language;

        public RefactorGroup()
        {
            mItemIds = new List<long>();
        }

        List<long> mItemIds;
    }
}
