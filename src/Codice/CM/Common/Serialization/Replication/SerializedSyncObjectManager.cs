/*
 * Writes and reads the binary records the sync payloads are made of: branch infos, new and pending
 * branches, branch candidates, branch heads, branch filters and GUID lists. A null list is written
 * as a count of -1, and a null object as GUID_FOR_NULL_OBJECT where its first GUID would go, so
 * each reader returns null on those markers. Branch owners are not written inline: each becomes a
 * short id from mSeidCache, callers write that cache once through WriteSeids after all records,
 * and on reading they fetch the array with ReadSeids and pass each branch to
 * ResolveSyncBranchInfoSeid. The callers in this code make one instance per payload.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common.Replication;

namespace Codice.CM.Common.Serialization.Replication
{
    public class SerializedSyncObjectManager
    {
        /// <summary>
        /// Count written for a null list; any other negative count is rejected when reading.
        /// </summary>
        internal const int COUNT_FOR_NULL_LIST = -1;

        /// <summary>
        /// Written where a record's leading GUID goes to mark a null object, and the readers return
        /// null when they meet it.
        /// </summary>
        internal static readonly Guid GUID_FOR_NULL_OBJECT = new Guid("{6373AB5D-41FA-4042-8019-61C1ECED8FE6}");

        /// <summary>
        /// Passed to GetObjectIdFromCache for each owner and written out by WriteSeids.
        /// </summary>
        Hashtable mSeidCache = new Hashtable();
        SerializationHelper mHelper = new SerializationHelper();

        public void SerializeBranchesFilter(BranchesFilter filter, PlasticBinaryWriter writer)
        {
            // Filters use long markers, -5 for null and -7 for present, unlike the -1 counts used
            // elsewhere.
            if (filter == null)
            {
                writer.WriteInt64(NULL_FILTER);
                return;
            }

            writer.WriteInt64(NOT_NULL_FILTER);

            SerializedGuids(filter.ExcludedBranches, writer);
            SerializedGuids(filter.IncludedBranches, writer);
        }

        public BranchesFilter DeserializeBranchesFilter(PlasticBinaryReader reader)
        {
            // Any value other than NULL_FILTER is taken to mean a filter follows.
            if (reader.ReadInt64() == NULL_FILTER)
                return null;

            BranchesFilter filter = new BranchesFilter();

            filter.ExcludedBranches = DeserializeGuids(reader);
            filter.IncludedBranches = DeserializeGuids(reader);

            return filter;
        }

        internal void SerializedSyncBranchInfo(
            SyncBranchInfo syncBrInfo, PlasticBinaryWriter writer)
        {
            if (syncBrInfo == null)
            {
                SerializedObjectManager.SerializeGUID(GUID_FOR_NULL_OBJECT, writer);
                return;
            }

            SerializedObjectManager.SerializeGUID(syncBrInfo.GUID, writer);
            writer.WriteString(syncBrInfo.Name);
            // A null Comment is written as an empty string.
            if (syncBrInfo.Comment == null) writer.WriteString(String.Empty);
            else writer.WriteString(syncBrInfo.Comment);

            // Only a short id from mSeidCache goes here; the SEIDs themselves are written later
            // through WriteSeids.
            writer.WriteInt16(SerializationHelper.GetObjectIdFromCache(syncBrInfo.Owner, mSeidCache));
            // DateTime ticks are never below 0, so reading this value back as Int64 in
            // DeserializeSyncBranchInfo gives the same ticks.
            writer.WriteUInt64((ulong)syncBrInfo.UtcTimeStamp.Ticks);
        }

        internal void SerializedNewSyncBranchInfo(
            NewSyncBranchInfo newSyncBrInfo, PlasticBinaryWriter writer)
        {
            // A wrapper with no Branch is written as a null object, so it reads back as null
            // instead of as an empty wrapper.
            if (newSyncBrInfo == null || newSyncBrInfo.Branch == null)
            {
                SerializedSyncBranchInfo(null, writer);
                return;
            }

            SerializedSyncBranchInfo(newSyncBrInfo.Branch, writer);
            SerializedGuids(newSyncBrInfo.Changesets, writer);
        }

        internal void SerializedPendingBranch(
            PendingBranch br, PlasticBinaryWriter writer)
        {
            // Same rule as for new branches: no Branch means a null record with no changeset lists
            // after it.
            if (br == null || br.Branch == null)
            {
                SerializedSyncBranchInfo(null, writer);
                return;
            }

            SerializedSyncBranchInfo(br.Branch, writer);
            SerializedGuids(br.IncommingChangesets, writer);
            SerializedGuids(br.OutgoingChangesets, writer);
        }

        internal void SerializedGuids(IList<Guid> guids, PlasticBinaryWriter writer)
        {
            if (guids == null)
            {
                writer.WriteInt32(COUNT_FOR_NULL_LIST);
                return;
            }

            // Count first, then each GUID; for example two GUIDs write 2 followed by both, while
            // null writes only -1.
            writer.WriteInt32(guids.Count);
            foreach (Guid guid in guids)
                SerializedObjectManager.SerializeGUID(guid, writer);
        }

        internal void SerializedBranchCandidate(
            BranchCandidates brCandidates, PlasticBinaryWriter writer)
        {
            if (brCandidates == null)
            {
                SerializedObjectManager.SerializeGUID(GUID_FOR_NULL_OBJECT, writer);
                return;
            }

            SerializedObjectManager.SerializeGUID(brCandidates.Branch, writer);
            SerializedGuids(brCandidates.Changesets, writer);
        }

        internal void SerializedBranchHead(
            BranchHead brHead, PlasticBinaryWriter writer)
        {
            if (brHead == null)
            {
                SerializedObjectManager.SerializeGUID(GUID_FOR_NULL_OBJECT, writer);
                return;
            }

            // Branch first, then changeset; only the branch GUID is checked for the null marker
            // when reading.
            SerializedObjectManager.SerializeGUID(brHead.Branch, writer);
            SerializedObjectManager.SerializeGUID(brHead.Changeset, writer);
        }

        internal SyncBranchInfo DeserializeSyncBranchInfo(PlasticBinaryReader reader)
        {
            SyncBranchInfo brInfo = new SyncBranchInfo();

            brInfo.GUID = SerializedObjectManager.DeserializeGUID(reader);
            // On the null marker reading stops here, since nothing else of the record was written.
            if (brInfo.GUID == GUID_FOR_NULL_OBJECT)
                return null;

            brInfo.Name = reader.ReadString();
            brInfo.Comment = reader.ReadString();
            // Owner is rebuilt from the short id as text, and ResolveSyncBranchInfoSeid later
            // replaces it using the SEID table.
            brInfo.Owner = new SEID(reader.ReadInt16().ToString(), false);
            brInfo.UtcTimeStamp = new DateTime(reader.ReadInt64());

            return brInfo;
        }

        internal NewSyncBranchInfo DeserializeNewSyncBranchInfo(PlasticBinaryReader reader)
        {
            NewSyncBranchInfo newSyncBrInfo = new NewSyncBranchInfo();

            newSyncBrInfo.Branch = DeserializeSyncBranchInfo(reader);
            // A null branch means the whole record was written as null, and no changeset list
            // follows it.
            if (newSyncBrInfo.Branch == null)
                return null;

            newSyncBrInfo.Changesets = DeserializeGuids(reader);

            return newSyncBrInfo;
        }

        internal PendingBranch DeserializePendingBranch(PlasticBinaryReader reader)
        {
            PendingBranch br = new PendingBranch();

            br.Branch = DeserializeSyncBranchInfo(reader);
            if (br.Branch == null)
                return null;

            br.IncommingChangesets = DeserializeGuids(reader);
            br.OutgoingChangesets = DeserializeGuids(reader);

            return br;
        }

        internal List<Guid> DeserializeGuids(PlasticBinaryReader reader)
        {
            int guidCount = reader.ReadInt32();
            if (guidCount == COUNT_FOR_NULL_LIST)
                return null;

            // SerializedGuids never writes a count below -1, so such a count is treated as corrupt
            // input.
            if (guidCount < 0)
                throw new System.IO.InvalidDataException(
                    string.Format("Invalid guid count: {0}", guidCount));

            List<Guid> guids = new List<Guid>();
            for (int i = 0; i < guidCount; i++)
            {
                guids.Add(SerializedObjectManager.DeserializeGUID(reader));
            }

            return guids;
        }

        internal BranchCandidates DeserializeBranchCandidates(PlasticBinaryReader reader)
        {
            BranchCandidates brCandidates = new BranchCandidates();

            brCandidates.Branch = SerializedObjectManager.DeserializeGUID(reader);
            // On the null marker no changeset list was written, so none is read.
            if (brCandidates.Branch == GUID_FOR_NULL_OBJECT)
                return null;

            brCandidates.Changesets = DeserializeGuids(reader);

            return brCandidates;
        }

        internal BranchHead DeserializeBranchHead(PlasticBinaryReader reader)
        {
            BranchHead brHead = new BranchHead();

            brHead.Branch = SerializedObjectManager.DeserializeGUID(reader);
            if (brHead.Branch == GUID_FOR_NULL_OBJECT)
                return null;

            brHead.Changeset = SerializedObjectManager.DeserializeGUID(reader);

            return brHead;
        }

        internal void WriteSeids(PlasticBinaryWriter writer)
        {
            // Call after every record has been written, so the table covers every owner id already
            // handed out.
            mHelper.SerializeSEIDHashtable(mSeidCache, writer);
        }

        internal SEID[] ReadSeids(PlasticBinaryReader reader)
        {
            return mHelper.DeserializeSEIDArray(reader);
        }

        internal void ResolveSyncBranchInfoSeid(SyncBranchInfo brInfo, SEID[] seids)
        {
            // Needs the array ReadSeids returned for the same payload; the owner is replaced with
            // whatever ResolveSEIDField returns.
            brInfo.Owner = mHelper.ResolveSEIDField(brInfo.Owner, seids);
        }

        const long NULL_FILTER = -5L;
        const long NOT_NULL_FILTER = -7L;
    }
}
