/*
 * Answers sync queries about foreign commits from SyncStorage: whether a commit has a mapped
 * changeset, and the synchronized commits page by page.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    internal class ForeignChangesetProvider : IForeignChangesetProvider
    {
        internal ForeignChangesetProvider(SyncStorage storage)
        {
            mSyncStorage = storage;
        }

        public bool Exists(string commit)
        {
            // Storage returns -1 for a commit with no mapping.
            return mSyncStorage.GetChangesetMapping(commit) != -1;
        }

        /// <summary>
        /// The first call loads all mappings once and reverses them. Each call then removes and
        /// returns up to count entries from the front, so with five mappings, two calls of 3 return
        /// 3 entries and then 2.
        /// </summary>
        public List<string> GetLatestSynchronized(int count)
        {
            if (mAllChangesetMappings == null)
            {
                mAllChangesetMappings = mSyncStorage.GetAllSortedChangesetMappings();
                mAllChangesetMappings.Reverse();
            }

            if (count >= mAllChangesetMappings.Count)
                count = mAllChangesetMappings.Count;

            List<string> result = new List<string>(mAllChangesetMappings.GetRange(0, count));
            mAllChangesetMappings.RemoveRange(0, count);
            return result;
        }

        List<string> mAllChangesetMappings;
        SyncStorage mSyncStorage;
    }
}
