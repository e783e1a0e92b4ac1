/*
 * Writes and reads a list of changesets with their branch names through the binary writer and
 * reader. One serialized object manager handles the per-changeset fields and a serialization
 * helper handles the SEID table that follows them. Owners are resolved against that table, so
 * reading can fix each owner only after the whole table has been read.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// A changeset query result. Wire format: Int32 count, then each changeset followed by its
    /// branch name, then the SEID table built while writing them.
    /// </summary>
    [Serializable]
    public class ChangesetExtendedInfoArray : SerializationBase
    {
        IList mData;

        protected ChangesetExtendedInfoArray(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public ChangesetExtendedInfoArray(IList data)
        {
            mData = data;
        }

        public IList Data
        {
            get { return mData; }
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // An empty or null list writes just the count and no SEID table, and Deserialize
            // returns right after reading that 0, so the two stay aligned.
            if (mData == null || mData.Count == 0)
            {
                bw.WriteInt32(0);
                return;
            }

            bw.WriteInt32(mData.Count);

            Hashtable seids = new Hashtable();
            SerializedObjectManager objectManager = new SerializedObjectManager(seids, true, true);

            foreach (ChangesetExtendedInfo csetInfo in mData)
            {
                objectManager.SerializeChangesetInfo(csetInfo, bw);
                bw.WriteString(csetInfo.BranchName);
            }

            new SerializationHelper().SerializeSEIDHashtable(seids, bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // The list is made first, so a null reader or a zero count leaves an empty list, never
            // null.
            mData = new ArrayList();

            if (br == null)
                return;

            int count = br.ReadInt32();

            if (count < 0)
                throw new SerializationException(
                    string.Format("Invalid ChangesetExtendedInfoArray count: {0}", count));

            if (count == 0)
                return;

            SerializedObjectManager objectManager = new SerializedObjectManager(null, true, true);
            SerializationHelper helper = new SerializationHelper();

            for (int i = 0; i < count; i++)
            {
                ChangesetExtendedInfo csetInfo = new ChangesetExtendedInfo();
                objectManager.DeserializeChangesetInfo(csetInfo, br);
                csetInfo.BranchName = br.ReadString();
                mData.Add(csetInfo);
            }

            SEID[] seids = helper.DeserializeSEIDArray(br);

            // Resolving has to wait for this second pass, because the table comes after every
            // changeset in the stream.
            foreach (ChangesetExtendedInfo csetInfo in mData)
                csetInfo.Owner = helper.ResolveSEIDField(csetInfo.Owner, seids);
        }
    }
}
