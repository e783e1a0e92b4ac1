/*
 * Reads and writes a SelectorContent together with its repository id. Serialize writes an Int16
 * marker (-1 for null data, 0 otherwise), the repository id, the changeset id and the tree. It
 * ends with the table of SEIDs gathered in SEIDCache while the tree was written. Deserialize reads
 * in the same order. Because the SEID table follows the tree, nodes are built first and their
 * owner fields are resolved afterward through ResolveFieldDependencies.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Serialization
{
    [Serializable]
    public class SerializedSelectorContent : SerializationBase
    {
        protected SerializedSelectorContent(
            SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        public SerializedSelectorContent(
            RepId repId, SelectorContent data)
        {
            mData = data;
            mRepId = repId;
        }

        public SelectorContent Data
        {
            get { return mData; }
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            if (mData == null)
            {
                bw.WriteInt16(-1);
                return;
            }
            bw.WriteInt16(0);

            Hashtable SEIDCache = new Hashtable();

            // The serializer is given SEIDCache, so SEIDs met while writing the tree are collected
            // and numbered. The table can only be written once the whole tree has passed through
            // it.
            SerializedObjectManager serializator = new SerializedObjectManager(
                SEIDCache, false, true);

            SerializationHelper serializationHelper = new SerializationHelper();

            SerializedObjectManager.SerializeRepId(mRepId, bw);

            bw.WriteInt64(mData.ChangesetId);

            SerializedTreeNode.SerializeTreeNode(mData.Tree, serializator, bw);

            serializationHelper.SerializeSEIDHashtable(SEIDCache, bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // A null reader or a -1 marker both give null Data; the marker is read only when the
            // reader is non-null.
            if (br == null || br.ReadInt16() == -1)
            {
                mData = null;
                return;
            }

            // TickCount is used only to log how long the read took.
            int start = Environment.TickCount;

            Hashtable SEIDCache = new Hashtable();

            SerializedObjectManager serializator =
                new SerializedObjectManager(SEIDCache, false, true);

            SerializationHelper serializationHelper =
                new SerializationHelper();

            mRepId = SerializedObjectManager.DeserializeRepId(br);

            mData = new SelectorContent();
            mData.ChangesetId = br.ReadInt64();
            mData.Tree = SerializedTreeNode.DeserializeTreeNode(br, serializator);

            // The SEID table is read after the tree to match the write order; only then can the
            // owner indices in the tree be resolved.
            SEID[] seids = serializationHelper.DeserializeSEIDArray(br);

            SerializedTreeNode.ResolveFieldDependencies(
                mData.Tree, seids, mRepId, serializationHelper);
            
            mLog.InfoFormat("Time selector content package {0} ms",
                Environment.TickCount - start);
        }

        SelectorContent mData;
        RepId mRepId;
    }
}
