/*
 * Pairs an item name with its parent item id, which defaults to -1.
 */
namespace Codice.CM.Common.Merge
{
    public class ParentInfo
    {
        public string ItemName;
        public long ParentItemId = -1;
    }
}
