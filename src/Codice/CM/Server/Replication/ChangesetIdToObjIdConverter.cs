/*
 * Rewrites changeset references held by changesets (their parent), branches and markers from a
 * changeset id to that changeset's object id. TryConvertCsetIdToObjId converts at once when the
 * changeset is already cached, and otherwise parks the object in a caller-owned pending dictionary
 * keyed by changeset id. ConvertCsetIdsToObjIds later resolves all pending keys in one database
 * query, converts the matches and marks the rest with -1. The cache lives as long as the instance
 * and is shared by every generic type, so changesets added through AddChangeset or loaded by an
 * earlier batch are reused. Each object id written is also reported to the IObjectToCheckChecker.
 */
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Data.Replication;

namespace Codice.CM.Server.Replication
{
    class ChangesetIdToObjIdConverter
    {
        internal ChangesetIdToObjIdConverter(IObjectToCheckChecker objectToCheckChecker)
        {
            mObjectToCheckChecker = objectToCheckChecker;
        }

        internal void AddChangeset(ChangesetInfo cset)
        {
            // The indexer replaces an earlier entry with the same changeset id instead of throwing
            // on duplicates.
            mCsetCache[cset.ChangesetId] = cset;
        }

        internal void TryConvertCsetIdToObjId<T>(
            T obj,
            Dictionary<long, IList<T>> pendingsByCsetId,
            IChangesetIdProxy<T> proxy)
        {
            // The proxy decides which field holds the id, so this one method serves parents,
            // branches and markers.
            long csetId = proxy.GetChangesetId(obj);

            if (mCsetCache.TryGetValue(csetId, out ChangesetInfo cset))
            {
                this.Convert(obj, cset, proxy);

                return;
            }

            IList<T> pendingList;

            // Several objects can wait on the same changeset id; they share one list, so the batch
            // query asks for that id only once.
            if (!pendingsByCsetId.TryGetValue(csetId, out pendingList))
            {
                pendingList = new List<T>();
                pendingsByCsetId[csetId] = pendingList;
            }

            pendingList.Add(obj);
        }

        internal void ConvertCsetIdsToObjIds<T>(
            RepId repId,
            Dictionary<long, IList<T>> pendingsByCsetId,
            IChangesetIdProxy<T> proxy)
        {
            if (pendingsByCsetId.Count == 0)
            {
                return;
            }

            // One query covers every pending key; for example, keys {5, 9} return whichever of
            // those changesets exist.
            List<ChangesetInfo> csetInfos =
                DataQueryFactory.Get().FindChangesetsByNumber(repId, pendingsByCsetId.Keys);

            foreach (ChangesetInfo cset in csetInfos)
            {
                mCsetCache[cset.ChangesetId] = cset;

                if (pendingsByCsetId.TryGetValue(cset.ChangesetId, out IList<T> objList))
                {
                    foreach (T obj in objList)
                    {
                        this.Convert(obj, cset, proxy);
                    }

                    // Removing each resolved key leaves only unresolved ids in the dictionary,
                    // which the loop below treats as missing.
                    pendingsByCsetId.Remove(cset.ChangesetId);
                }
            }

            foreach (IList<T> objList in pendingsByCsetId.Values)
            {
                foreach (T obj in objList)
                {
                    mLog.ErrorFormat(
                        "The changeset {0} wasn't found in the database",
                        proxy.GetChangesetId(obj));
                    // -1 marks the reference as unresolved; these objects are not reported to the
                    // checker.
                    proxy.SetChangesetObjectId(obj, -1);
                }
            }
        }

        void Convert<T>(T obj, ChangesetInfo cset, IChangesetIdProxy<T> proxy)
        {
            proxy.SetChangesetObjectId(obj, cset.Id);
            mObjectToCheckChecker.AddObjectToCheck(cset.Id);
        }

        static readonly ILog mLog = LogManager.GetLogger("Replication");

        IObjectToCheckChecker mObjectToCheckChecker;

        /// <summary>
        /// Keyed by changeset id and filled both by AddChangeset and by each batch query.
        /// </summary>
        Dictionary<long, ChangesetInfo> mCsetCache =
            new Dictionary<long, ChangesetInfo>();
    }

    /// <summary>
    /// Each proxy reads and overwrites the same field, so after conversion ParentId or Changeset
    /// holds an object id instead of a changeset id.
    /// </summary>
    class ChangesetParentCsetIdProxy : IChangesetIdProxy<ChangesetInfo>
    {
        public long GetChangesetId(ChangesetInfo cset)
        {
            return cset.ParentId;
        }

        public void SetChangesetObjectId(ChangesetInfo cset, long csetObjId)
        {
            cset.ParentId = csetObjId;
        }
    }

    class BranchCsetIdProxy : IChangesetIdProxy<BranchInfo>
    {
        public long GetChangesetId(BranchInfo br)
        {
            return br.Changeset;
        }

        public void SetChangesetObjectId(BranchInfo br, long csetObjId)
        {
            br.Changeset = csetObjId;
        }
    }

    class MarkerCsetIdProxy : IChangesetIdProxy<MarkerInfo>
    {
        public long GetChangesetId(MarkerInfo mk)
        {
            return mk.Changeset;
        }

        public void SetChangesetObjectId(MarkerInfo mk, long csetObjId)
        {
            mk.Changeset = csetObjId;
        }
    }
}
