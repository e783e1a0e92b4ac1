/*
 * Hands out negative local item ids counting down, so the first GeItemId call returns -11;
 * Initialize only ever lowers the counter, so later ids fall below any used id.
 */
namespace Codice.CM.WorkspaceServer
{
    public class LocalItemIdSequencer
    {
        public long GeItemId()
        {
            return --mItemId;
        }

        public void Reset()
        {
            mItemId = INITIAL_ITEM_ID;
        }

        internal void Initialize(long usedItemId)
        {
            if (usedItemId > mItemId)
                return;

            mItemId = usedItemId;
        }

        long mItemId = INITIAL_ITEM_ID;

        const long INITIAL_ITEM_ID = -10;
    }
}
