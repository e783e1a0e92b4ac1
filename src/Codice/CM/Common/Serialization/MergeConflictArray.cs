/*
 * Keeps an ordered list of MergeConflict objects, exposes it through the non-generic IList
 * interfaces by handing every member to the wrapped ArrayList, and converts it to and from a
 * binary stream. Serialize writes the count, then each conflict through a SerializedObjectManager
 * that collects SEIDs into one shared hashtable, then that hashtable once after all entries.
 * Deserialize reads in the same order: count, each conflict, the SEID array, and then resolves
 * every conflict's SEID fields against that array. The SEID block therefore has to stay after the
 * entries in both directions.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;

using Codice;
using Codice.CM.Common.Merge;

namespace Codice.CM.Common.Serialization
{
    [Serializable]
    public class MergeConflictArray : SerializationBase, ICollection, IEnumerable, IList
    {
        protected MergeConflictArray(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public MergeConflictArray()
        {
            mData = new ArrayList();
        }

        /// <summary>
        /// Stores the given list itself, so changes through either reference show in both.
        /// Serialize writes a null list as a zero count, but the IList members use it directly.
        /// </summary>
        public MergeConflictArray(ArrayList data)
        {
            mData = data;
        }

        public ArrayList Data { get { return mData; } }

        /// <summary>
        /// Only clears the base class's mbSerializeOnSink flag; this class's Serialize and
        /// Deserialize do not read it.
        /// </summary>
        public void InitializeForAgregation()
        {
            mbSerializeOnSink = false;
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // Null and empty lists give the same output, a single zero count with no SEID block
            // after it, so either one reads back as an empty list.
            if (mData == null || mData.Count == 0)
            {
                bw.WriteInt32(0);
                return;
            }

            int nStartTime = Environment.TickCount;

            bw.WriteInt32(Data.Count);

            // SerializeMergeConflict adds to this as each conflict is written; it is emitted as a
            // single block once the loop ends.
            Hashtable lSEIDHashtable = new Hashtable();
            SerializedObjectManager lSerializer = new SerializedObjectManager(
                lSEIDHashtable, true, true);

            SerializationHelper lSerializationHelper = new SerializationHelper();

            foreach (MergeConflict lConflict in Data)
                lSerializer.SerializeMergeConflict(lConflict, bw);

            lSerializationHelper.SerializeSEIDHashtable(lSEIDHashtable, bw);

            mLog.InfoFormat(
                "MergeConflictArray[{0}] serialized in {1} ms.",
                mData.Count, Environment.TickCount - nStartTime);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            if (br == null)
            {
                mData = new ArrayList();
                return;
            }

            int nStartTime = Environment.TickCount;

            int nCount = br.ReadInt32();

            // A negative count is rejected as corrupt input. Zero returns with an empty list,
            // matching what Serialize writes for no conflicts; a null reader also yields an empty
            // list.
            if (nCount < 0)
                throw new SerializationException("Invalid merge conflict count.");

            mData = new ArrayList();

            if (nCount == 0)
                return;

            SerializedObjectManager lSerializer = new SerializedObjectManager(
                null, true, true);
            SerializationHelper lSerializationHelper = new SerializationHelper();

            for (int i = 0; i < nCount; i++)
                mData.Add(lSerializer.DeserializeMergeConflict(br));

            SEID[] lSEIDs = lSerializationHelper.DeserializeSEIDArray(br);

            // The conflicts are read before the SEID array, so their SEID fields can only be
            // resolved once that array is available.
            foreach (MergeConflict lConflict in mData)
                lSerializationHelper.ResolveSEIDFielsMergeConflict(
                    lConflict, lSEIDs);

            mLog.InfoFormat(
                "MergeConflictArray[{0}] deserialized in {1} ms.",
                mData.Count, Environment.TickCount - nStartTime);
        }
        
        public bool IsReadOnly                     { get { return mData.IsReadOnly; } }
        public bool IsFixedSize                    { get { return mData.IsFixedSize; } }
        public bool IsSynchronized                 { get { return mData.IsSynchronized; } }
        public object SyncRoot                     { get { return mData.SyncRoot; } }

        public int Count                           { get { return mData.Count; } }
        public void CopyTo(Array array, int index) { mData.CopyTo(array, index); }
        public IEnumerator GetEnumerator()         { return mData.GetEnumerator(); }

        public object this[int i]                  { get { return mData[i]; } set { mData[i] = value; } }
        public void RemoveAt(int index)            { mData.RemoveAt(index); }
        public void Remove(object conflict)        { mData.Remove(conflict); }

        /// <summary>
        /// ArrayList.Clone copies the list but not its elements, so both arrays share the same
        /// MergeConflict objects.
        /// </summary>
        public MergeConflictArray Clone()
        {
            ArrayList lClonedData = mData.Clone() as ArrayList;
            return new MergeConflictArray(lClonedData);
        }

        public int Add(object newConflict) { return mData.Add(newConflict); }
        public void AddRange(ICollection arrayList)        { mData.AddRange(arrayList); }
        public void Clear()                                { mData.Clear(); }
        public bool Contains(object conflict) { return mData.Contains(conflict); }
        public int IndexOf(object value) { return mData.IndexOf(value); }
        public void Insert(int index, object value) { mData.Insert(index, value); }

        ArrayList mData;
    }
}
