/*
 * Turns SEID owner fields that were written as array indices back into SEID objects, and builds
 * the SEID table those indices point into. While writing, GetObjectIdFromCache gives each distinct
 * object a sequential short id in a Hashtable. GetSortedListFromCache then turns that Hashtable
 * into an array ordered by id, and SerializeSEIDHashtable writes it as a count followed by each
 * SEID. On read, DeserializeSEIDArray rebuilds the array. The Resolve methods then replace each
 * owner SEID, whose Data holds the decimal index, with the array entry, walking conflicts, their
 * differences and any composed conflicts recursively.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common.Merge;

namespace Codice.CM.Common.Serialization
{
    public class SerializationHelper
    {
        /// <summary>
        /// Resolves both sides' differences first, then applies the first matching type branch;
        /// each branch returns, so at most one type-specific step runs per call.
        /// </summary>
        public void ResolveSEIDFielsMergeConflict(
            Codice.CM.Common.Merge.MergeConflict conflict,
            SEID[] seids)
        {
            if (conflict == null)
                return;

            ResolveSEIDFielsDifference(conflict.SrcDiff, seids);

            ResolveSEIDFielsDifference(conflict.DstDiff, seids);

            if (conflict is IntermediateFileConflict)
            {
                IntermediateFileConflict ifc = (IntermediateFileConflict)conflict;

                // Composed is cast with as, so a value that is not a MergeConflict becomes null
                // and the recursive call returns at once.
                ResolveSEIDFielsMergeConflict(
                    ifc.Composed as MergeConflict, seids);

                if (ifc.ResultRevision == null)
                    return;

                ifc.ResultRevision.Owner = ResolveSEIDField(
                    ifc.ResultRevision.Owner, seids);

                return;
            }

            if (conflict is FileConflict)
            {
                ResolveSEIDFielsMergeConflict(
                    ((FileConflict)conflict).Composed, seids);
                return;
            }

            if (conflict is RenameResolutionConflict)
            {
                ResolveSEIDFielsDifference(
                    ((RenameResolutionConflict)conflict).DestinationRenameToApply,
                    seids);

                return;
            }
        }

        /// <summary>
        /// A null RevInfo stops the method before Base or SrcRevInfo are touched, even if those are
        /// set.
        /// </summary>
        public void ResolveSEIDFielsDifference(
            Difference diff, SEID[] seids)
        {
            if (diff == null)
                return;

            if (diff.RevInfo == null)
                return;

            diff.RevInfo.Owner = ResolveSEIDField(
                diff.RevInfo.Owner, seids);

            if (diff.Base != null)
                diff.Base.Owner = ResolveSEIDField(
                    diff.Base.Owner, seids);

            if (diff is DiffMoved)
            {
                DiffMoved dm = (DiffMoved)diff;
                if (dm.SrcRevInfo == null)
                    return;

                dm.SrcRevInfo.Owner = ResolveSEIDField(
                    dm.SrcRevInfo.Owner, seids);
            }
        }

        /// <summary>
        /// The owner must not be null, and its Data must parse as an Int32. For example, with three
        /// seids, Data "2" returns seids[2], while "3" or "-1" returns null. Non-numeric Data makes
        /// Int32.Parse throw a FormatException.
        /// </summary>
        public SEID ResolveSEIDField(
            SEID owner, SEID[] seids)
        {
            int index = System.Int32.Parse(owner.Data);

            if (index < 0 || index >= seids.Length)
                return null;

            return seids[index];
        }

        public static short GetObjectIdFromCache(
            object obj, Hashtable cache)
        {
            // Null is never cached; it gets the id -1, which lies outside every index range
            // ResolveSEIDField accepts.
            if (obj == null)
                return -1;

            if (cache.Contains(obj))
                return (short)cache[obj];

            return AddObjectToCache(obj, cache);
        }

        public static short AddObjectToCache(
            object obj, Hashtable cache)
        {
            // The id equals the count before insertion, so a cache filled only through this method
            // holds ids 0, 1, 2... in insertion order. For example, a cache with two entries hands
            // out id 2.
            short id = (short)cache.Count;
            cache[obj] = id;
            return id;
        }

        /// <summary>
        /// Inverts the key-to-id map. This relies on the ids being exactly 0..Count-1, since each
        /// id is used directly as an array index.
        /// </summary>
        public object[] GetSortedListFromCache(Hashtable cache)
        {
            object[] ret = new object[cache.Count];

            foreach (object value in cache.Keys)
            {
                short id = (short)cache[value];

                ret[id] = value;
            }

            return ret;
        }

        public void SerializeSEIDHashtable(
            Hashtable SEIDCache, PlasticBinaryWriter writer)
        {
            // The array position of each SEID matches the id stored for it, which is the index
            // ResolveSEIDField later looks up.
            object[] SEIDs = GetSortedListFromCache(SEIDCache);

            writer.WriteInt32(SEIDs.Length);

            foreach (SEID seid in SEIDs)
            {
                SerializedSecurityObjectManager.SerializeSEID(seid, writer);
            }
        }

        /// <summary>
        /// Reads the layout written by SerializeSEIDHashtable. A null-placeholder SEID comes back
        /// as a null slot, so indices still line up.
        /// </summary>
        public SEID[] DeserializeSEIDArray(PlasticBinaryReader reader)
        {
            int size = reader.ReadInt32();

            List<SEID> result = new List<SEID>();

            for (int i = 0; i < size; i++)
            {
                result.Add(SerializedSecurityObjectManager.DeserializeSEID(reader));
            }

            return result.ToArray();
        }
    }
}
