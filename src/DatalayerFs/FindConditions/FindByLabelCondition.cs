/*
 * Find conditions over label rows. The simple ones compare a row field (id, changeset id,
 * timestamp or GUID) with a stored value, set or delegate on each Matches call. The static Build
 * factories run a query over the repository's storage files once. They collect the matching label
 * ids or name offsets and return a condition that needs only a set lookup per row. FindByLabelName
 * and FindByLabelNames read each label's name through a PlasticBinaryReader on every row, while
 * FindByLabelNameCondition turns names into offsets up front.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.FindConditions
{
    public class FindByLabelId : IFindCondition<LabelRow>
    {
        public FindByLabelId(int labelId)
        {
            mTargetLabelId = labelId;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            return current.Id == mTargetLabelId;
        }

        private int mTargetLabelId;
    }

    internal class FindByLabelChangesetId : IFindCondition<LabelRow>
    {
        internal FindByLabelChangesetId(int csetId)
        {
            mTargetCsetId = csetId;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            return current.ChangesetId == mTargetCsetId;
        }

        private int mTargetCsetId;
    }

    internal class FindByLabelName : IFindCondition<LabelRow>
    {
        /// <summary>
        /// The reader is kept and used on every Matches call, so it must stay open for as long as
        /// the condition is in use.
        /// </summary>
        internal FindByLabelName(string labelName, PlasticBinaryReader namesReader)
        {
            mTargetLabelName = labelName;
            mNamesReader = namesReader;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            // Each call reads the name at the row's NameOffset and compares it with ordinal string
            // equality.
            return NameReader.ReadName(current.NameOffset, mNamesReader) == mTargetLabelName;
        }

        private string mTargetLabelName;
        private PlasticBinaryReader mNamesReader;
    }

    internal class FindByLabelNames : IFindCondition<LabelRow>
    {
        internal FindByLabelNames(List<string> labelNames, PlasticBinaryReader namesReader)
        {
            // Copying into a HashSet drops duplicate names and makes each row check a single
            // lookup, using case-sensitive ordinal comparison.
            mTargetLabelNames = new HashSet<string>(labelNames);
            mNamesReader = namesReader;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            return mTargetLabelNames.Contains(NameReader.ReadName(current.NameOffset, mNamesReader));
        }

        private HashSet<string> mTargetLabelNames;
        private PlasticBinaryReader mNamesReader;
    }

    internal class FindByLabelDateInterval : IFindCondition<LabelRow>
    {
        /// <summary>
        /// Both bounds are kept as ticks and both are included, so a label stamped exactly at start
        /// or at end matches.
        /// </summary>
        internal FindByLabelDateInterval(DateTime start, DateTime end)
        {
            mTargetStartDate = start.Ticks;
            mTargetEndDate = end.Ticks;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            return current.Timestamp >= mTargetStartDate
                && current.Timestamp <= mTargetEndDate;
        }

        private long mTargetStartDate;
        private long mTargetEndDate;
    }

    internal class FindByLabelChangesetIds : IFindCondition<LabelRow>
    {
        /// <summary>
        /// The list overload copies the ids into a new set, while the HashSet overload keeps the
        /// caller's set.
        /// </summary>
        internal FindByLabelChangesetIds(List<int> changesetIds)
            : this(new HashSet<int>(changesetIds))
        {
        }

        internal FindByLabelChangesetIds(HashSet<int> changesetIds)
        {
            mTargetChangesetIds = changesetIds;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            return mTargetChangesetIds.Contains(current.ChangesetId);
        }

        private HashSet<int> mTargetChangesetIds;
    }

    internal static class FindByLabelAttributeType
    {
        /// <summary>
        /// Runs AttributeRealizationQuery once at build time with attIdCondition and wraps the
        /// returned object ids in FindByLabelIds, so rows are tested against a fixed set.
        /// </summary>
        internal static IFindCondition<LabelRow> Build(
            uint orgId,
            RepId repId,
            Func<int, bool> attIdCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> attributeIds =
                AttributeRealizationQuery.FindObjectIdsWithAttribute(orgId, repId, attIdCondition, storageFiles);

            return new FindByLabelIds(attributeIds);
        }
    }

    internal static class FindByLabelAttributeValue
    {
        /// <summary>
        /// Same shape as FindByLabelAttributeType, but the query filters on attribute values
        /// through attValueCondition.
        /// </summary>
        internal static IFindCondition<LabelRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> attValueCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> attributeIds =
                AttributeRealizationQuery.FindObjectIdsWithAttributeValue(orgId, repId, attValueCondition, storageFiles);

            return new FindByLabelIds(attributeIds);
        }
    }

    internal class FindByLabelChangesetCondition : IFindCondition<LabelRow>
    {
        internal FindByLabelChangesetCondition(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            return mCondition(current.ChangesetId);
        }

        private Func<int, bool> mCondition;
    }

    internal class FindByLabelDate : IFindCondition<LabelRow>
    {
        /// <summary>
        /// The delegate receives the row timestamp as ticks, which is the form BuildDateCondition's
        /// delegates expect.
        /// </summary>
        internal FindByLabelDate(Func<long, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            return mCondition(current.Timestamp);
        }

        private Func<long, bool> mCondition;
    }

    internal class FindByLabelGuid : IFindCondition<LabelRow>
    {
        internal FindByLabelGuid(Func<Guid, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            // The Guid is rebuilt from the row through LabelRow.GetGuid for every row tested.
            return mCondition(LabelRow.GetGuid(ref current));
        }

        private Func<Guid, bool> mCondition;
    }

    internal class FindByLabelIdCondition : IFindCondition<LabelRow>
    {
        internal FindByLabelIdCondition(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            return mCondition(current.Id);
        }

        private Func<int, bool> mCondition;
    }

    internal class FindByLabelNameCondition : IFindCondition<LabelRow>
    {
        /// <summary>
        /// Private, because instances come from Build, which resolves the name test to offsets
        /// first.
        /// </summary>
        private FindByLabelNameCondition(HashSet<long> nameOffsets)
        {
            mNameOffsets = nameOffsets;
        }

        internal static IFindCondition<LabelRow> Build(
            uint orgId, 
            RepId repId, 
            Func<string, bool> labelNameCondition,
            StorageFiles storageFiles)
        {
            // Scans the repository's label names file once and keeps the offset of every name the
            // condition accepts; Matches then compares only the row's NameOffset.
            HashSet<long> nameOffsets = NameReader.ReadOffsets(
                labelNameCondition,
                storageFiles.GetRepositoryLabelNamesFile(orgId, repId));

            return new FindByLabelNameCondition(nameOffsets);
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            return mNameOffsets.Contains(current.NameOffset);
        }

        private HashSet<long> mNameOffsets;
    }

    internal static class FindByLabelReplicationLogId
    {
        /// <summary>
        /// Collects label ids through ReplicationLogQuery once at build time and tests rows against
        /// that fixed set through FindByLabelIds.
        /// </summary>
        internal static IFindCondition<LabelRow> Build(
            uint orgId,
            RepId repId,
            Func<int, bool> replicationLogIdCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> labelIds = ReplicationLogQuery.FindObjectIdsForReplicationLogIdCondition(
                orgId,
                repId,
                replicationLogIdCondition,
                storageFiles);

            return new FindByLabelIds(labelIds);
        }
    }
}
