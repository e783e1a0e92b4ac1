/*
 * Answers attribute realization queries, where each row in the repository's attribute realizations
 * file ties an attribute id to a source object id and to a value stored at ValueOffset in the
 * realization values file. Rows are read with find conditions, then resolved: values by offset
 * through NameReader, attribute names through AttributeQuery, and owners through the SEID cache,
 * before being mapped to AttributeRealizationInfo or ReplicatedAttributeRealization. Lookups by
 * attribute name first resolve the attribute row through AttributeQuery.FindAttributeByName and
 * stop early when it is empty. Value searches run a string predicate over the values file to get
 * matching offsets, then select rows whose ValueOffset is among them. The replication paths poll
 * an ICancelableProcess and can return shortened lists.
 */
using System.Collections.Generic;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using ICancelableProcess = Codice.CM.Data.Replication.ICancelableProcess;

namespace DatalayerFs.DataQueries
{
    internal static class AttributeRealizationQuery
    {
        internal static AttributeRealizationInfo GetAttributeRealization(
            uint orgId,
            RepId repId,
            int attrRealId,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            // When no realization has this id the row is empty, and
            // BuildSingleAttributeRealizationInfo turns that into a null result.
            AttributeRealizationRow attrReal = AttributeRealizationReader.ReadFirst(
                new FindByAttributeRealizationId(attrRealId),
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            return BuildSingleAttributeRealizationInfo(
                orgId, repId, ref attrReal, storageFiles, seidCache);
        }

        internal static AttributeRealizationInfo FindAttributeRealizationForObject(
            uint orgId,
            RepId repId,
            int attrId,
            int objectId,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            // Only the first row matching both the attribute id and the object id is used.
            AttributeRealizationRow attrReal = AttributeRealizationReader.ReadFirst(
                new FindByAttributeRealizationAttributeAndObject(attrId, objectId),
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            return BuildSingleAttributeRealizationInfo(
                orgId, repId, ref attrReal, storageFiles, seidCache);
        }

        internal static List<AttributeRealizationInfo> FindAttributeRealizationForObjects(
            uint orgId,
            RepId repId,
            List<long> objectIds,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            // Unlike the overload that takes an attribute name, the result is not reordered to
            // match objectIds and has no null placeholders for objects without realizations.
            List<AttributeRealizationRow> attrReals = AttributeRealizationReader.Read(
                    new FindByAttributeRealizationSourceIds(objectIds),
                    storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            return BuildAttributeRealizationInfoList(
                orgId, repId, attrReals, storageFiles, seidCache);
        }

        internal static List<AttributeRealizationInfo> FindAttributeRealizationForObjects(
            uint orgId,
            RepId repId,
            string attrName,
            List<long> objectIds,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            AttributeRow attribute = AttributeQuery.FindAttributeByName(
                orgId, repId, attrName, storageFiles);

            // The caller gets one null per requested object, so the result still lines up with
            // objectIds by index when the attribute does not exist; for three object ids it
            // returns [null, null, null].
            if (AttributeRow.IsEmpty(ref attribute))
            {
                List<AttributeRealizationInfo> emptyResult = new List<AttributeRealizationInfo>(objectIds.Count);

                for (int i = 0; i < objectIds.Count; i++)
                {
                    emptyResult.Add(null);
                }

                return emptyResult;
            }

            List<AttributeRealizationRow> attrReals = AttributeRealizationReader.Read(
                    new FindByAttributeRealizationAttrIdAndSourceIds(attribute.Id, objectIds),
                    storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            // Rows for the named attribute are mapped first, then laid out in objectIds order,
            // with null for objects that carry no realization of this attribute.
            return GetOrderedAttributeRealizationInfoList(
                BuildAttributeRealizationInfoList(
                    orgId, repId, attrReals, storageFiles, seidCache), objectIds);
        }

        internal static List<string> GetValuesForAttribute(
            uint orgId,
            RepId repId,
            string attrName,
            StorageFiles storageFiles)
        {
            AttributeRow attribute = AttributeQuery.FindAttributeByName(
                orgId, repId, attrName, storageFiles);

            if (AttributeRow.IsEmpty(ref attribute))
                return new List<string>();

            List<AttributeRealizationRow> attrReals = AttributeRealizationReader.Read(
                new FindByAttributeRealizationAttrId(attribute.Id),
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            // Offsets are kept distinct in first-seen order, so a value shared by several
            // realizations through one offset is read and returned once; the distinction is by
            // offset, and List.Contains makes the check quadratic in the number of rows.
            List<long> valueOffsets = new List<long>(attrReals.Count);

            foreach (AttributeRealizationRow attrReal in attrReals)
            {
                if (!valueOffsets.Contains(attrReal.ValueOffset))
                    valueOffsets.Add(attrReal.ValueOffset);
            }

            return NameReader.ReadNamesList(
                valueOffsets, storageFiles.GetRepositoryAttributeRealizationValuesFile(orgId, repId));
        }

        internal static List<AttributeRealizationInfo> FindAttributeRealizations(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // Each leaf predicate becomes a row filter through
            // AttributeRealizationFindConditionBuilder; unlike AttributeQuery.FindAttributes, no
            // comment finder is passed.
            IFindCondition<AttributeRealizationRow> findCondition =
                GenericConditionBuilder<AttributeRealizationRow>.BuildFindCondition(
                    genericCondition,
                    predicate => AttributeRealizationFindConditionBuilder.BuildFromPredicate(orgId, repId, predicate, storageFiles));

            List<AttributeRealizationRow> attrReals = AttributeRealizationReader.Read(
                findCondition, storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            List<AttributeRealizationInfo> result = BuildAttributeRealizationInfoList(
                orgId, repId, attrReals, storageFiles, seidCache);

            // This must run after the list is built: it fills source object details in place and
            // removes realizations whose source object is gone, so the returned list can be
            // shorter than the rows read.
            FillAttributeRealizationSourcesInfo(
                orgId, repId, result, storageFiles, seidCache, blobIndexCache);

            return result;
        }

        internal static List<ReplicatedAttributeRealization> GetAllReplicatedAttributeRealizations(
            uint orgId,
            RepId repId,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache,
            RevisionIndexCache revisionIndexCache)
        {
            List<AttributeRealizationRow> attrReals = AttributeRealizationReader.ReadAll(
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            // The builder can stop early on cancellation, and the filter below then works on
            // whatever was built so far.
            List<ReplicatedAttributeRealization> result = BuildReplicatedAttributeRealizationsList(
                orgId, repId, attrReals, cancelableProcess, storageFiles, seidCache);

            // The filter receives the same list that is then returned, so any change it makes
            // reaches the caller through that list; GetReplicatedAttributeRealizations skips this
            // step and takes no revision index cache.
            IncompleteReplicatedAttributeRealizationFilter.FilterIncomplete(
                orgId, repId, result, storageFiles, revisionIndexCache);

            return result;
        }

        internal static List<ReplicatedAttributeRealization> GetReplicatedAttributeRealizations(
            uint orgId,
            RepId repId,
            List<long> objIds,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            List<AttributeRealizationRow> attrReals = AttributeRealizationReader.Read(
                new FindByAttributeRealizationSourceIds(objIds),
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            return BuildReplicatedAttributeRealizationsList(
                orgId, repId, attrReals, cancelableProcess, storageFiles, seidCache);
        }

        internal static HashSet<int> FindObjectIdsWithAttribute(
            uint orgId,
            RepId repId,
            System.Func<int, bool> attIdCondition,
            StorageFiles storageFiles)
        {
            // The predicate is evaluated on each row's attribute id; the set collapses an object
            // that carries several matching attributes into one entry.
            List<AttributeRealizationRow> attrReals = AttributeRealizationReader.Read(
                new FindByAttributeRealizationAttrIdCondition(attIdCondition),
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            HashSet<int> result = new HashSet<int>();

            foreach (AttributeRealizationRow attr in attrReals)
            {
                result.Add(attr.SourceObject);
            }

            return result;
        }

        internal static HashSet<int> FindObjectIdsWithAttributeValue(
            uint orgId,
            RepId repId,
            System.Func<string, bool> attValueCondition,
            StorageFiles storageFiles)
        {
            // The predicate runs over the values file inside FindAttributeRealizationsForValue,
            // and rows are then matched only by offset; the set keeps each source object once.
            List<AttributeRealizationRow> attrReals = FindAttributeRealizationsForValue(
                orgId, repId, attValueCondition, storageFiles);

            HashSet<int> result = new HashSet<int>();

            foreach (AttributeRealizationRow attr in attrReals)
            {
                result.Add(attr.SourceObject);
            }

            return result;
        }

        internal static HashSet<int> FindAttributeIdsWithAttributeValue(
            uint orgId,
            RepId repId,
            System.Func<string, bool> attValueCondition,
            StorageFiles storageFiles)
        {
            // Uses the same row selection as FindObjectIdsWithAttributeValue but collects
            // attribute ids, giving every attribute with at least one matching value on any
            // object.
            List<AttributeRealizationRow> attrReals = FindAttributeRealizationsForValue(
                orgId, repId, attValueCondition, storageFiles);

            HashSet<int> result = new HashSet<int>();

            foreach (AttributeRealizationRow attr in attrReals)
            {
                result.Add(attr.AttributeId);
            }

            return result;
        }

        static void FillAttributeRealizationSourcesInfo(
            uint orgId,
            RepId repId,
            List<AttributeRealizationInfo> attrReals,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // SourceObject.Id is a long narrowed to int here; the set makes each object be looked
            // up once even when it has several realizations.
            HashSet<int> sourceObjIds = new HashSet<int>();

            foreach (AttributeRealizationInfo attrReal in attrReals)
            {
                sourceObjIds.Add((int)attrReal.SourceObject.Id);
            }

            // One batched lookup gathers comment, owner and timestamp for every distinct source
            // object, and objects it does not contain are treated as gone.
            LinkedObjectsInfo linkedObjInfo = LinkedObjectsInfo.BuildForAttributeRealizations(
                orgId, repId, sourceObjIds, storageFiles, seidCache, blobIndexCache);

            // Walking backwards lets RemoveAt drop an entry without shifting the entries still to
            // visit; with three entries where index 1 has a missing object, index 2 is filled,
            // index 1 is removed, then index 0 is filled at its unchanged position.
            for (int i = attrReals.Count - 1; i >= 0; i--)
            {
                AttributeRealizationInfo attrReal = attrReals[i];

                int objId = (int)attrReal.SourceObject.Id;

                if (!linkedObjInfo.Contains(objId))
                {
                    //this attribute realization source object does not exists anymore
                    attrReals.RemoveAt(i);
                    continue;
                }

                // These details are copied onto the RepObjectInfo made in
                // CreateAttributeRealizationInfo, which until now held only its id and RepId.
                attrReal.SourceObject.Comment = linkedObjInfo.GetComment(objId);
                attrReal.SourceObject.FIdOwner = linkedObjInfo.GetOwnerId(objId);
                attrReal.SourceObject.Owner = linkedObjInfo.GetOwner(objId);
                attrReal.SourceObject.UtcTimeStamp = linkedObjInfo.GetTimestamp(objId);
            }
        }

        static List<AttributeRealizationRow> FindAttributeRealizationsForValue(
            uint orgId,
            RepId repId,
            System.Func<string, bool> attValueCondition,
            StorageFiles storageFiles)
        {
            // ReadOffsets returns the offsets of the stored values that the predicate accepts, and
            // the read below keeps rows whose ValueOffset is in that set.
            HashSet<long> valueOffsets = NameReader.ReadOffsets(
                attValueCondition,
                storageFiles.GetRepositoryAttributeRealizationValuesFile(orgId, repId));

            return AttributeRealizationReader.Read(
                new FindByAttributeRealizationValue(valueOffsets),
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));
        }

        static AttributeRealizationInfo BuildSingleAttributeRealizationInfo(
            uint orgId,
            RepId repId,
            ref AttributeRealizationRow attrReal,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            // An empty row means no realization matched the lookup, so callers get null.
            if (AttributeRealizationRow.IsEmpty(ref attrReal))
                return null;

            AttributeRow attribute = AttributeReader.ReadFirst(
                new FindByAttributeId(attrReal.AttributeId),
                storageFiles.GetRepositoryAttributesFile(orgId, repId));

            // A realization whose attribute row is missing also yields null, matching
            // BuildAttributeRealizationInfoList, which skips such rows.
            if (AttributeRow.IsEmpty(ref attribute))
                return null;

            string attrName = NameReader.ReadName(
                attribute.NameOffset, storageFiles.GetRepositoryAttributeNamesFile(orgId, repId));

            string value = NameReader.ReadName(
                attrReal.ValueOffset, storageFiles.GetRepositoryAttributeRealizationValuesFile(orgId, repId));

            return CreateAttributeRealizationInfo(
                orgId, repId, ref attrReal, attrName, value,
                seidCache.GetRepositorySeid(orgId, repId, attrReal.OwnerId));
        }

        static List<AttributeRealizationInfo> BuildAttributeRealizationInfoList(
            uint orgId,
            RepId repId,
            List<AttributeRealizationRow> attrReals,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            // valueOffsets gets one entry per row, duplicates included, so values[i] lines up with
            // attrReals[i]; attributeIds is kept distinct because it only feeds the name lookup.
            List<long> valueOffsets = new List<long>();
            List<int> attributeIds = new List<int>();
            foreach (AttributeRealizationRow attrReal in attrReals)
            {
                valueOffsets.Add(attrReal.ValueOffset);
                if (!attributeIds.Contains(attrReal.AttributeId))
                    attributeIds.Add(attrReal.AttributeId);
            }

            List<string> values = NameReader.ReadNamesList(
                valueOffsets, storageFiles.GetRepositoryAttributeRealizationValuesFile(orgId, repId));

            Dictionary<int, string> attrNames = AttributeQuery.GetAttributeNamesFromIds(
                orgId, repId, attributeIds, storageFiles);

            List<AttributeRealizationInfo> result = new List<AttributeRealizationInfo>(attrReals.Count);

            for (int i = 0; i < attrReals.Count; i++)
            {
                AttributeRealizationRow attrReal = attrReals[i];
                string attrName;
                // Rows whose attribute id has no name are dropped, so the result can be shorter
                // than attrReals while values is still indexed by row; for rows [a, b, c] where
                // b's attribute is missing, the result holds a and c built with values[0] and
                // values[2].
                if (!attrNames.TryGetValue(attrReal.AttributeId, out attrName))
                    continue;

                result.Add(CreateAttributeRealizationInfo(
                    orgId,
                    repId,
                    ref attrReal,
                    attrName,
                    values[i],
                    seidCache.GetRepositorySeid(orgId, repId, attrReal.OwnerId)));
            }

            return result;
        }

        static AttributeRealizationInfo CreateAttributeRealizationInfo(
            uint orgId,
            RepId repId,
            ref AttributeRealizationRow attrReal,
            string attrName,
            string value,
            SEID seid)
        {
            AttributeRealizationInfo attrRealInfo = new AttributeRealizationInfo();
            attrRealInfo.Id = attrReal.Id;
            attrRealInfo.RepId = repId;
            attrRealInfo.GUID = AttributeRealizationRow.GetGuid(ref attrReal);
            attrRealInfo.FIdOwner = attrReal.OwnerId;
            // Realizations built here carry no ACL and an empty comment of their own.
            attrRealInfo.FIdAcl = 0;
            attrRealInfo.UtcTimeStamp = new System.DateTime(attrReal.Timestamp);
            attrRealInfo.Owner = seid;
            attrRealInfo.IdAttribute = attrReal.AttributeId;
            attrRealInfo.AttributeName = attrName;
            // Only the id and RepId are set on the source object; on the FindAttributeRealizations
            // path FillAttributeRealizationSourcesInfo adds comment, owner and timestamp.
            attrRealInfo.SourceObject = new RepObjectInfo((long)attrReal.SourceObject);
            attrRealInfo.SourceObject.RepId = repId;
            attrRealInfo.Value = value;
            attrRealInfo.Comment = string.Empty;

            return attrRealInfo;
        }

        static List<AttributeRealizationInfo> GetOrderedAttributeRealizationInfoList(
            List<AttributeRealizationInfo> attrRealInfos,
            List<long> sourceObjectIds) 
        {
            // Keys are source object ids, so the input may hold at most one realization per
            // object, since Dictionary.Add throws on a repeated key; the caller passes rows
            // already limited to one attribute.
            Dictionary<long, AttributeRealizationInfo> attrRealInfoBySourceId =
                new Dictionary<long, AttributeRealizationInfo>(attrRealInfos.Count);
            foreach (AttributeRealizationInfo attrRealInfo in attrRealInfos)
            {
                attrRealInfoBySourceId.Add(attrRealInfo.SourceObject.Id, attrRealInfo);
            }

            List<AttributeRealizationInfo> orderedAttrRealInfos =
                new List<AttributeRealizationInfo>(sourceObjectIds.Count);
            // For sourceObjectIds [7, 3, 9] with realizations for 3 and 9, the output is [null,
            // r3, r9]; an id repeated in sourceObjectIds gets the same realization at each of its
            // positions.
            foreach (long sourceObjectId in sourceObjectIds)
            {
                AttributeRealizationInfo attrRealInfo;
                if (!attrRealInfoBySourceId.TryGetValue(sourceObjectId, out attrRealInfo))
                {
                    orderedAttrRealInfos.Add(null);
                    continue;
                }

                orderedAttrRealInfos.Add(attrRealInfo);
            }

            return orderedAttrRealInfos;
        }

        static List<ReplicatedAttributeRealization> BuildReplicatedAttributeRealizationsList(
            uint orgId,
            RepId repId,
            List<AttributeRealizationRow> attrReals,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            // Cancellation is checked before any value is read and again for each row below, so a
            // cancel yields either an empty list or the rows built before it, in read order.
            if (cancelableProcess.IsCanceled())
                return new List<ReplicatedAttributeRealization>();

            // One offset per row keeps values[i] aligned with attrReals[i]; unlike
            // BuildAttributeRealizationInfoList, no attribute names are resolved, so no row is
            // dropped.
            List<long> valueOffsets = new List<long>(attrReals.Count);
            foreach (AttributeRealizationRow attrReal in attrReals)
            {
                valueOffsets.Add(attrReal.ValueOffset);
            }

            List<string> values = NameReader.ReadNamesList(
                valueOffsets, storageFiles.GetRepositoryAttributeRealizationValuesFile(orgId, repId));

            List<ReplicatedAttributeRealization> result =
                new List<ReplicatedAttributeRealization>(attrReals.Count);
            for (int i = 0; i < attrReals.Count; i++)
            {
                if (cancelableProcess.IsCanceled())
                    return result;

                AttributeRealizationRow attrReal = attrReals[i];
                result.Add(BuildReplicatedAttributeRealization(
                    repId, ref attrReal, values[i],
                    seidCache.GetRepositorySeid(orgId, repId, attrReal.OwnerId)));
            }

            return result;
        }

        static ReplicatedAttributeRealization BuildReplicatedAttributeRealization(
            RepId repId,
            ref AttributeRealizationRow attrReal,
            string value,
            SEID owner)
        {
            ReplicatedAttributeRealization result = new ReplicatedAttributeRealization();
            result.Id = attrReal.Id;
            result.RepId = repId;
            result.GUID = AttributeRealizationRow.GetGuid(ref attrReal);
            result.FIdOwner = attrReal.OwnerId;
            result.Owner = owner;
            result.FIdAcl = 0;
            result.UtcTimeStamp = new System.DateTime(attrReal.Timestamp);
            result.AttributeId = attrReal.AttributeId;
            // SourceObject here is the raw id taken from the row, not a RepObjectInfo as in
            // CreateAttributeRealizationInfo.
            result.SourceObject = attrReal.SourceObject;
            result.Value = value;
            result.Comment = string.Empty;

            return result;
        }
    }
}
