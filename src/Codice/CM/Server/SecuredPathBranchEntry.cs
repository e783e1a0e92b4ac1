/*
 * Record pairing an entry id with a secured path id and a branch id. All three values are set only
 * by the constructor and exposed read-only.
 */
namespace Codice.CM.Server
{
    public class SecuredPathBranchEntry
    {
        public long EntryId { get { return mEntryId; } }
        public long SecuredPathId { get { return mSecPathId; } }
        public long BranchId { get { return mBranchId; } }

        public SecuredPathBranchEntry(long entryId, long secPathId, long brId)
        {
            mEntryId = entryId;
            mSecPathId = secPathId;
            mBranchId = brId;
        }

        long mEntryId;
        long mBranchId;
        long mSecPathId;
    }
}
