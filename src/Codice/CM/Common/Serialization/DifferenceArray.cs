/*
 * Keeps an ordered list of Difference objects, exposes it through the non-generic IList interfaces
 * by handing every member to the wrapped ArrayList, and converts it to and from a binary stream.
 * Serialize writes the count, then each difference through a SerializedObjectManager that gathers
 * SEIDs into one shared hashtable, then that hashtable once after all entries. Deserialize mirrors
 * this order: count, each difference, the SEID array, and only then the resolution of every
 * difference's SEID fields. The SEID block must therefore stay after the entries on both sides.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;

using Codice;
using Codice.CM.Common.Merge;

namespace Codice.CM.Common.Serialization
{
    [Serializable]
    public class DifferenceArray : SerializationBase, ICollection, IEnumerable, IList
    {
        protected DifferenceArray(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public DifferenceArray()
        {
            mData = new ArrayList();
        }

        /// <summary>
        /// Keeps the given list itself, so changes made through either reference are seen by both.
        /// A null list is written by Serialize as a zero count, but the IList members dereference
        /// it directly.
        /// </summary>
        public DifferenceArray(ArrayList data)
        {
            mData = data;
        }

        public ArrayList Data { get { return mData; } }

        /// <summary>
        /// Only clears the base class's mbSerializeOnSink flag; Serialize and Deserialize here do
        /// not read it.
        /// </summary>
        public void InitializeForAgregation()
        {
            mbSerializeOnSink = false;
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // Null and empty lists produce the same output, a lone zero count with no SEID block,
            // so both read back as an empty list.
            if (mData == null || mData.Count == 0)
            {
                bw.WriteInt32(0);
                return;
            }

            int nStartTime = Environment.TickCount;

            bw.WriteInt32(Data.Count);

            // SerializeDifference fills this as each entry is written, and its contents are
            // emitted as one block after the loop.
            Hashtable lSEIDHashtable = new Hashtable();
            SerializedObjectManager lSerializer = new SerializedObjectManager(
                lSEIDHashtable, true, true);

            SerializationHelper lSerializationHelper = new SerializationHelper();

            foreach (Difference lDifference in Data)
                lSerializer.SerializeDifference(lDifference, bw);


            lSerializationHelper.SerializeSEIDHashtable(lSEIDHashtable, bw);

            mLog.InfoFormat(
                "DifferenceArray[{0}] serialized in {1} ms.",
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

            // A negative count means a corrupt stream. A zero count returns right after the empty
            // list is made, matching the lone zero that Serialize writes; a null reader gives the
            // same empty result.
            if (nCount < 0)
                throw new SerializationException("Invalid difference count.");

            mData = new ArrayList();

            if (nCount == 0)
                return;

            SerializedObjectManager lSerializer = new SerializedObjectManager(
                null, true, true);
            SerializationHelper lSerializationHelper = new SerializationHelper();

            for (int i = 0; i < nCount; i++)
                mData.Add(lSerializer.DeserializeDifference(br));

            SEID[] lSEIDs = lSerializationHelper.DeserializeSEIDArray(br);

            // The entries are decoded before the SEID array their fields refer to, so resolution
            // has to wait until the array has been read.
            foreach (Difference lDifference in mData)
                lSerializationHelper.ResolveSEIDFielsDifference(
                    lDifference, lSEIDs);

            mLog.InfoFormat(
                "DifferenceArray[{0}] deserialized in {1} ms.",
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
        public int IndexOf(object move)            { return mData.IndexOf(move); }        
        public void RemoveAt(int index)            { mData.RemoveAt(index); }
        public void Remove(object difference)      { mData.Remove(difference); }

        public void Insert(int index, object tmpSrcMove) { mData.Insert(index, tmpSrcMove); }

        /// <summary>
        /// ArrayList.Clone copies only the list, so the new array holds the same Difference objects
        /// and edits to them show in both.
        /// </summary>
        public DifferenceArray Clone()
        {
            ArrayList lClonedData = mData.Clone() as ArrayList;
            return new DifferenceArray(lClonedData);
        }

        public int Add(object newDiff) { return mData.Add(newDiff); }

        public bool Contains(object diff)                  { return mData.Contains(diff); }
        public void AddRange(ICollection arrayList)        { mData.AddRange(arrayList); }
        public void Clear()                                { mData.Clear(); }

        ArrayList mData;
    }
}
