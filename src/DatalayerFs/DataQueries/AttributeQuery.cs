/*
 * Answers attribute lookups for one repository of one organization by reading fixed rows from the
 * repository attributes file and then resolving each row's name, comment and owner. Rows carry
 * only ids and offsets: the name comes from the attribute names file at NameOffset, the comment
 * from CommentReader through the repository's blob index cache, and the owner SEID from the SEID
 * cache keyed by OwnerId. BuildAttributeInfoList and BuildSingleAttributeInfo gather those pieces
 * and pass them to CreateAttributeInfo, which maps a row into an AttributeInfo.
 * FindAttributeByName and GetAttributeNamesFromIds return raw rows or names and are also used by
 * AttributeRealizationQuery.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;
using DatalayerFs.FindConditions;
using DatalayerFs.Transactions;

using AttributeInfo = Codice.CM.Common.AttributeInfo;

namespace DatalayerFs.DataQueries
{
    internal static class AttributeQuery
    {
        internal static AttributeInfo FindAttributeInfoById(
            uint orgId,
            RepId repId,
            int attributeId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache,
            ExplicitTransactions transactions)
        {
            // The same condition object is reused for the transaction lookup below, so both
            // sources match on the same id.
            FindByAttributeId findCondition = new FindByAttributeId(attributeId);

            AttributeRow attribute = AttributeReader.ReadFirst(
                findCondition,
                storageFiles.GetRepositoryAttributesFile(orgId, repId));

            // The transaction files are searched only when the committed attributes file has no
            // row for the id and this repository has an explicit transaction open; a row found in
            // the file is used even if a transaction is open.
            if (AttributeRow.IsEmpty(ref attribute)
                && transactions.IsExplicitTransactionOnRep(repId))
            {
                attribute = TransactionReader.ReadAttribute(
                    findCondition, transactions.Files);
            }

            // If neither source had a row, the empty row reaches BuildSingleAttributeInfo, which
            // returns null instead of building an info.
            return BuildSingleAttributeInfo(
                orgId, repId, ref attribute, storageFiles, seidCache, blobIndexCache);
        }

        internal static AttributeInfo FindAttributeInfoByName(
            uint orgId,
            RepId repId,
            string attributeName,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // Unlike the lookup by id, no transaction files are searched here; a name with no row
            // gives an empty row and therefore a null result.
            AttributeRow attribute = FindAttributeByName(
                    orgId, repId, attributeName, storageFiles);
            return BuildSingleAttributeInfo(
                orgId, repId, ref attribute, storageFiles, seidCache, blobIndexCache);
        }

        internal static List<AttributeInfo> GetAllAttributes(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // Every row in the attributes file is read, with no condition applied.
            List<AttributeRow> attributes = AttributeReader.ReadAll(
                storageFiles.GetRepositoryAttributesFile(orgId, repId));

            return BuildAttributeInfoList(
                orgId, repId, attributes, storageFiles, seidCache, blobIndexCache);
        }

        internal static List<AttributeInfo> FindAttributes(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // The finder is built once and shared by every predicate the condition builder turns
            // into a row filter.
            CommentFinder commentFinder = new CommentFinder(orgId, repId, storageFiles, blobIndexCache);

            // Each leaf predicate of the generic condition is turned into a row filter by
            // AttributeFindConditionBuilder, and GenericConditionBuilder builds the whole
            // condition from those filters before a single read over the attributes file.
            IFindCondition<AttributeRow> findCondition =
                GenericConditionBuilder<AttributeRow>.BuildFindCondition(
                    genericCondition,
                    predicate => AttributeFindConditionBuilder.BuildFromPredicate(orgId, repId, predicate, commentFinder, storageFiles));

            List<AttributeRow> attributes = AttributeReader.Read(
                findCondition, storageFiles.GetRepositoryAttributesFile(orgId, repId));

            return BuildAttributeInfoList(
                orgId, repId, attributes, storageFiles, seidCache, blobIndexCache);
        }

        internal static List<AttributeInfo> GetAttributesById(
            uint orgId,
            RepId repId,
            List<int> attributeIds,
            Codice.CM.Data.Replication.ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<AttributeRow> attributes = AttributeReader.Read(
                new FindByAttributeIds(attributeIds),
                storageFiles.GetRepositoryAttributesFile(orgId, repId));

            // Cancellation is checked only after the read completes, so a cancel still costs the
            // full scan but skips name, comment and owner resolution and yields an empty list.
            if (cancelableProcess.IsCanceled())
                return new List<AttributeInfo>();

            return BuildAttributeInfoList(
                orgId, repId, attributes, storageFiles, seidCache, blobIndexCache);
        }

        internal static AttributeRow FindAttributeByName(
            uint orgId,
            RepId repId,
            string attributeName,
            StorageFiles storageFiles)
        {
            // A reader on the names file is held for the whole scan because FindByAttributeName is
            // given it to read names while matching rows; the finally block hands it back even
            // when the read throws.
            LockedStorageFile attributeNamesFile = storageFiles.GetRepositoryAttributeNamesFile(orgId, repId);

            long position;
            PlasticBinaryReader reader = attributeNamesFile.AcquireBinaryReader(out position);
            try
            {
                return AttributeReader.ReadFirst(
                    new FindByAttributeName(attributeName, reader),
                    storageFiles.GetRepositoryAttributesFile(orgId, repId));
            }
            finally
            {
                attributeNamesFile.ReleaseReader(reader);
            }
        }

        internal static Dictionary<int, string> GetAttributeNamesFromIds(
            uint orgId,
            RepId repId,
            List<int> attrIds,
            StorageFiles storageFiles)
        {
            List<AttributeRow> attributes = AttributeReader.Read(
                new FindByAttributeIds(attrIds),
                storageFiles.GetRepositoryAttributesFile(orgId, repId));

            // names[i] is paired with attributes[i] below, so this relies on ReadNamesList
            // returning one name per offset in the same order.
            List<long> nameOffsets = new List<long>(attributes.Count);
            foreach (AttributeRow attr in attributes)
            {
                nameOffsets.Add(attr.NameOffset);
            }

            List<string> names = NameReader.ReadNamesList(
                nameOffsets, storageFiles.GetRepositoryAttributeNamesFile(orgId, repId));

            Dictionary<int, string> result = new Dictionary<int, string>(names.Count);
            for (int i = 0; i < names.Count; i++)
            {
                // For rows with ids 4 and 11 at name offsets 0 and 32, the result maps 4 to the
                // name stored at offset 0 and 11 to the name stored at offset 32.
                result.Add(attributes[i].Id, names[i]);
            }

            return result;
        }

        static List<AttributeInfo> BuildAttributeInfoList(
            uint orgId,
            RepId repId,
            List<AttributeRow> attributes,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // Both lists are filled in row order so that names, comments and rows share one index
            // in the loop below.
            List<long> nameOffsets = new List<long>(attributes.Count);
            List<int> attrIds = new List<int>(attributes.Count);

            foreach (AttributeRow attr in attributes)
            {
                nameOffsets.Add(attr.NameOffset);
                attrIds.Add(attr.Id);
            }

            List<string> names = NameReader.ReadNamesList(
                nameOffsets, storageFiles.GetRepositoryAttributeNamesFile(orgId, repId));

            // Comments for all rows are fetched in one batched call; like names, they must come
            // back one per id in the same order, since comments[i] is matched to attributes[i].
            List<string> comments = CommentReader.ReadComments(
                orgId, repId, attrIds,
                blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles);

            List<AttributeInfo> result = new List<AttributeInfo>(attributes.Count);

            for (int i = 0; i < attributes.Count; i++)
            {
                AttributeRow attr = attributes[i];
                result.Add(CreateAttributeInfo(
                    repId, ref attr, names[i], comments[i],
                    seidCache.GetRepositorySeid(orgId, repId, attr.OwnerId)));
            }

            return result;
        }

        static AttributeInfo BuildSingleAttributeInfo(
            uint orgId,
            RepId repId,
            ref AttributeRow attribute,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // An empty row comes from a lookup that matched nothing; returning null lets callers
            // test for a missing attribute.
            if (AttributeRow.IsEmpty(ref attribute))
                return null;

            string attrName = NameReader.ReadName(
                attribute.NameOffset, storageFiles.GetRepositoryAttributeNamesFile(orgId, repId));

            // A one-element id list reuses the batched comment reader, and index 0 is its only
            // entry.
            string comment = CommentReader.ReadComments(
                orgId, repId, new List<int>() { attribute.Id },
                blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles)[0];

            return CreateAttributeInfo(
                repId, ref attribute, attrName, comment,
                seidCache.GetRepositorySeid(orgId, repId, attribute.OwnerId));
        }

        static AttributeInfo CreateAttributeInfo(
            RepId repId,
            ref AttributeRow attribute,
            string name,
            string comment,
            SEID seid)
        {
            AttributeInfo attributeInfo = new AttributeInfo();
            attributeInfo.Id = attribute.Id;
            attributeInfo.RepId = repId;
            attributeInfo.FIdOwner = attribute.OwnerId;
            attributeInfo.Owner = seid;
            attributeInfo.FIdAcl = attribute.AclId;

            // Timestamp holds ticks; new DateTime(long) keeps them as they are, with
            // DateTimeKind.Unspecified.
            attributeInfo.UtcTimeStamp = new System.DateTime(attribute.Timestamp);
            attributeInfo.GUID = AttributeRow.GetGuid(ref attribute);

            attributeInfo.Name = name;
            attributeInfo.Comment = comment;

            return attributeInfo;
        }
    }
}
