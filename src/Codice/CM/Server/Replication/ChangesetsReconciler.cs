/*
 * Reconciles incoming changesets with the destination repository before they are written. A first
 * pass splits them into changesets already in the destination and new ones. A second pass sorts
 * each parent into one of five cases: no parent, a parent in the same batch, one already in the
 * destination, an existing reference, or one needing a new reference from referenceBuilder.
 * Destination changesets needed by either pass are loaded in one query, and new changesets get
 * consecutive ids. Source ids and parent ids are then mapped into the ChangesetTranslator caches,
 * each step reading caches filled by earlier ones, and finally existing changesets are removed
 * from the caller's list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server.Serialization.Replication;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    internal static class ChangesetsReconciler
    {
        /// <summary>
        /// Mutates its inputs: changesets loses the existing entries and has reference parent ids
        /// made positive, changesetToComplete receives existing complete changesets, and
        /// newChangesetReferences receives references created for parents unknown to the
        /// destination.
        /// </summary>
        internal static void ReconcileChangesets(
            RepId repId,
            IList changesets,
            Dictionary<long, ChangesetInfo> changesetToComplete,
            IList<DataObjectBase> newChangesetReferences,
            ObjectTranslator objTranslator,
            ChangesetTranslator csetTranslator,
            HeadsPusher headsPusher,
            ReferenceBuilder referenceBuilder)
        {
            List<ChangesetInfo> exitingCsetsInDst = new List<ChangesetInfo>();
            List<ChangesetInfo> newCsetsInDst = new List<ChangesetInfo>();
            List<long> dstCsetsObjIds = new List<long>();

            ProcessChangesets(
                changesets,
                changesetToComplete,
                exitingCsetsInDst,
                newCsetsInDst,
                dstCsetsObjIds,
                objTranslator,
                csetTranslator,
                headsPusher);

            List<ChangesetInfo> csetsWithParentInSrc = new List<ChangesetInfo>();
            List<ChangesetInfo> csetsWithParentInDst = new List<ChangesetInfo>();

            ProcessParents(
                changesets,
                newChangesetReferences,
                csetsWithParentInSrc,
                csetsWithParentInDst,
                dstCsetsObjIds,
                objTranslator,
                csetTranslator,
                referenceBuilder);

            // Must run before MapExistingChangesetIds and MapExistingParents, which look
            // destination ids up by GUID in the cache this fills.
            LoadNeededDstChangesets(repId, dstCsetsObjIds, csetTranslator);

            // Runs before the parent mappings, which read destination ids through the translator;
            // a parent that is new in this batch only gets its id here.
            AssignNewChangesetIds(repId, newCsetsInDst, csetTranslator);

            MapExistingChangesetIds(exitingCsetsInDst, csetTranslator);
            MapReplicatedParents(csetsWithParentInSrc, csetTranslator);
            MapExistingParents(csetsWithParentInDst, csetTranslator);

            // Last, because every earlier step still iterates over the full changesets list.
            CleanExistingChangesets(exitingCsetsInDst, changesets);
        }

        /// <summary>
        /// Sets each changeset's GUID from its source object, caches it as a source changeset and
        /// reports complete ones to headsPusher. It then routes the changeset either to
        /// newCsetsInDst when bExists is false, or to exitingCsetsInDst with its destination object
        /// id queued for loading.
        /// </summary>
        static void ProcessChangesets(
            IList changesets,
            Dictionary<long, ChangesetInfo> changesetToComplete,
            IList<ChangesetInfo> exitingCsetsInDst,
            IList<ChangesetInfo> newCsetsInDst,
            IList<long> dstCsetsObjIds,
            ObjectTranslator objTranslator,
            ChangesetTranslator csetTranslator,
            HeadsPusher headsPusher)
        {
            foreach (ChangesetInfo csetInfo in changesets)
            {
                ReplicatedObjectInfoPusher replCset = objTranslator.GetSrcObj(csetInfo.Id);

                if(PusherObjectOperator.IsNull(ref replCset))
                    throw BuildMissingChangesetError(csetInfo);

                csetInfo.GUID = replCset.GUID;
                csetTranslator.CacheSourceChangeset(csetInfo);

                // The reference object id is passed only when a reference already exists,
                // otherwise -1.
                long parentCsetObjId = replCset.bExistsReference ? replCset.ObjectId : -1;

                // Complete changesets are reported before the existence check, so both new and
                // existing ones reach headsPusher.
                if (csetInfo.bIsComplete)
                    headsPusher.AddCompletedChangesetInBranch(csetInfo, parentCsetObjId);

                if (!replCset.bExists)
                {
                    newCsetsInDst.Add(csetInfo);
                    continue;
                }

                // Only existing complete changesets go here, keyed by source ChangesetId;
                // Dictionary.Add throws if the same id appears twice.
                if (csetInfo.bIsComplete)
                    changesetToComplete.Add(csetInfo.ChangesetId, csetInfo);

                dstCsetsObjIds.Add(replCset.ObjectId);
                exitingCsetsInDst.Add(csetInfo);
            }
        }

        /// <summary>
        /// Decides how each changeset's parent will be translated, caching the result in
        /// csetTranslator directly or queueing it for a later mapping step. Requires
        /// ProcessChangesets to have run, since it asks the translator whether a parent belongs to
        /// this batch.
        /// </summary>
        static void ProcessParents(
            IList changesets,
            IList<DataObjectBase> newChangesetReferences,
            IList<ChangesetInfo> csetsWithParentInSrc,
            IList<ChangesetInfo> csetsWithParentInDst,
            IList<long> dstCsetsObjIds,
            ObjectTranslator objTranslator,
            ChangesetTranslator csetTranslator,
            ReferenceBuilder referenceBuilder)
        {
            foreach (ChangesetInfo csetInfo in changesets)
            {
                if (csetInfo.ParentId == -1)
                {
                    csetTranslator.CacheDstParentId(csetInfo.ParentId, -1);
                    continue;
                }

                // Ids below -1 mark a reference and are negated in place, so -42 becomes 42 and
                // the lookups below use the positive id.
                if (csetInfo.ParentId < -1)
                    csetInfo.ParentId = -(csetInfo.ParentId);

                // Parent in this batch: its destination id is known only after
                // AssignNewChangesetIds and MapExistingChangesetIds.
                if (csetTranslator.IsSourceChangesetObjId(csetInfo.ParentId))
                {
                    csetsWithParentInSrc.Add(csetInfo);
                    continue;
                }

                ReplicatedObjectInfoPusher replParentCset =
                    objTranslator.GetSrcObj(csetInfo.ParentId);

                if (PusherObjectOperator.IsNull(ref replParentCset))
                    throw BuildMissingChangesetParentError(csetInfo, objTranslator);

                // Parent already in the destination: its GUID is cached and its object id queued
                // for the batch load, and MapExistingParents maps it later.
                if (replParentCset.bExists)
                {
                    csetTranslator.CacheSourceReference(csetInfo.ParentId, replParentCset.GUID);
                    csetsWithParentInDst.Add(csetInfo);
                    dstCsetsObjIds.Add(replParentCset.ObjectId);
                    continue;
                }

                // Only a reference exists, so the negated reference object id is cached as the
                // destination parent.
                if (replParentCset.bExistsReference)
                {
                    csetTranslator.CacheDstParentId(csetInfo.ParentId, -replParentCset.ObjectId);
                    continue;
                }

                // No destination object or reference: a new reference is built and handed back
                // through newChangesetReferences. The updated source object is registered again
                // with objTranslator so later lookups of this id find the reference instead of
                // creating another.
                DataObjectBase reference = referenceBuilder.CreateReference(replParentCset);
                newChangesetReferences.Add(reference);
                replParentCset.ObjectId = reference.ObjId;
                replParentCset.bExistsReference = true;

                objTranslator.Add(csetInfo.ParentId, replParentCset);
                csetTranslator.CacheDstParentId(csetInfo.ParentId, -replParentCset.ObjectId);
            }
        }

        static void LoadNeededDstChangesets(
            RepId repId,
            List<long> needDstCsetsObjIds,
            ChangesetTranslator csetTranslator)
        {
            // Skips the query when nothing is needed; ids may repeat when several changesets share
            // an existing parent.
            if (needDstCsetsObjIds.Count == 0)
                return;

            List<ChangesetInfo> dstCsets =
                DataQueryFactory.Get().GetChangesets(repId, needDstCsetsObjIds);
            foreach (ChangesetInfo dstCset in dstCsets)
            {
                csetTranslator.CacheDstCsetId(dstCset.GUID, dstCset.ChangesetId);
            }
        }

        /// <summary>
        /// Maps each existing changeset's source ChangesetId to the destination id found by GUID,
        /// which LoadNeededDstChangesets must already have cached.
        /// </summary>
        static void MapExistingChangesetIds(
            IList<ChangesetInfo> exitingCsetsInDst,
            ChangesetTranslator csetTranslator)
        {
            if (exitingCsetsInDst.Count == 0)
                return;

            foreach (ChangesetInfo exitingCsetInDst in exitingCsetsInDst)
            {
                long dstCsetId =
                    csetTranslator.GetDestinationChangesetIdFromGuid(exitingCsetInDst.GUID);

                csetTranslator.MapSourceCsetIdToDestination(
                    exitingCsetInDst.ChangesetId, dstCsetId);

                csetTranslator.CacheDstCsetId(exitingCsetInDst.GUID, dstCsetId);
            }
        }

        /// <summary>
        /// Reserves ids for new changesets with one call and hands them out in list order. Example:
        /// three new changesets and a returned first id of 100 get 100, 101 and 102, each cached by
        /// GUID and mapped from its source ChangesetId.
        /// </summary>
        static void AssignNewChangesetIds(
            RepId repId,
            IList<ChangesetInfo> newCsets,
            ChangesetTranslator csetTranslator)
        {
            if (newCsets.Count == 0)
                return;

            long nextCsetId =
                DataQueryFactory.Get().GetNextChangesetIds(repId, newCsets.Count);

            foreach (ChangesetInfo csetToCreateInDst in newCsets)
            {
                csetTranslator.MapSourceCsetIdToDestination(
                    csetToCreateInDst.ChangesetId, nextCsetId);

                csetTranslator.CacheDstCsetId(csetToCreateInDst.GUID, nextCsetId);

                nextCsetId++;
            }
        }

        /// <summary>
        /// Translates parents that belong to this batch through the source-to-destination mapping
        /// made by the id steps.
        /// </summary>
        static void MapReplicatedParents(
            IList<ChangesetInfo> csetsWithParentInSrc,
            ChangesetTranslator csetTranslator)
        {
            foreach (ChangesetInfo csetInfo in csetsWithParentInSrc)
            {
                long dstCsetParentId =
                    csetTranslator.GetDestinationChangesetIdFromSourceObjectId(csetInfo.ParentId);

                csetTranslator.CacheDstParentId(csetInfo.ParentId, dstCsetParentId);
            }
        }

        /// <summary>
        /// Translates parents already in the destination: source object id to cached GUID, then
        /// GUID to the destination id loaded earlier.
        /// </summary>
        static void MapExistingParents(
            IList<ChangesetInfo> csetsWithParentInDst,
            ChangesetTranslator csetTranslator)
        {
            foreach (ChangesetInfo csetInfo in csetsWithParentInDst)
            {
                Guid existingParentGuid =
                    csetTranslator.GetGuidFromSourceObjectId(csetInfo.ParentId);

                long dstCsetParentId =
                    csetTranslator.GetDestinationChangesetIdFromGuid(existingParentGuid);

                csetTranslator.CacheDstParentId(csetInfo.ParentId, dstCsetParentId);
            }
        }

        /// <summary>
        /// Removes existing changesets from the caller's list with IList.Remove, leaving only
        /// changesets to create.
        /// </summary>
        static void CleanExistingChangesets(
            IList<ChangesetInfo> exitingCsetsInDst, IList changesets)
        {
            foreach (ChangesetInfo exitingCsetInDst in exitingCsetsInDst)
            {
                changesets.Remove(exitingCsetInDst);
            }
        }

        /// <summary>
        /// Logs the parent id with the child's number and GUID, then returns the exception for the
        /// caller to throw.
        /// </summary>
        static CmException BuildMissingChangesetParentError(
            ChangesetInfo csInfo, ObjectTranslator objTranslator)
        {
            ReplicatedObjectInfoPusher replCset = objTranslator.GetSrcObj(csInfo.Id);

            LogManager.GetLogger("Replication").ErrorFormat(
                "The parent changeset {0} doesn't exist. The changeset {1} (guid:{2}) can't be linked",
                csInfo.ParentId, csInfo.ChangesetId, replCset.GUID);
            return new CmException("REPLICATION_CSET_PARENT_CANTBELINKED",
                new object[]{csInfo.ParentId, csInfo.ChangesetId, replCset.GUID.ToString()});
        }

        /// <summary>
        /// Used when the translator has no source object for a changeset id.
        /// </summary>
        static CmException BuildMissingChangesetError(
            ChangesetInfo csInfo)
        {
            LogManager.GetLogger("Replication").ErrorFormat(
               "Object for changeset {0} doesn't exist!!!",
               csInfo.Id.ToString());
            return new CmException("REPLICATION_CSET_CANTBELINKED",
               new object[] { csInfo.Id });
        }
    }
}
