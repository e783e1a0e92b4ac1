/*
 * Maps changeset ids to changeset object ids for one clone. The changeset step fills the map, and
 * branches, labels, reviews and parent links read it.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication.Clone
{
    internal class ChangesetTranslator
    {
        internal void RegisterChangeset(ChangesetInfo cset)
        {
            // Indexer assignment lets a repeated ChangesetId keep the last Id registered.
            mCsetIdObjectIdCache[cset.ChangesetId] = cset.Id;
        }

        /// <summary>
        /// Returns -1 and logs an error for an id that was never registered. Callers store that
        /// value as it is.
        /// </summary>
        internal long TranslateChangesetIdToObjectId(long csetId)
        {
            long objectId;

            if (mCsetIdObjectIdCache.TryGetValue(csetId, out objectId))
                return objectId;

            mLog.ErrorFormat("The changeset id {0} wasn't found", csetId);
            return -1;
        }

        Dictionary<long, long> mCsetIdObjectIdCache = new Dictionary<long, long>();

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
