/*
 * Reads and writes an array of RevisionMerge, storing each referenced merge link once. Serialize
 * first writes a link table built by GetLinks. Each link holds repository object info, link id,
 * name, source and destination changeset info, and an optional base. Each revision merge follows
 * with source and destination revision ids, type and its link's Id, or -5 when it has no link.
 * Deserialize loads the table into a dictionary keyed by Id, then attaches links to merges by
 * lookup. One SerializedObjectManager field handles the repository object and changeset parts.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Codice.CM.Common.Merge;

namespace Codice.CM.Common.Serialization
{
    [Serializable]
    public class SerializedRevisionMerges : SerializationBase
    {
        protected SerializedRevisionMerges(
            SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        public SerializedRevisionMerges(RevisionMerge[] data)
        {
            mData = data;
        }

        public RevisionMerge[] Data
        {
            get { return mData; }
        }

        public void InitializeForAgregation() 
        {
            mbSerializeOnSink = false; 
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            if (mData == null)
            {
                bw.WriteInt32(0);
                return;
            }

            // The link table must come before the merges, because reading a merge looks its link
            // up in the dictionary built from that table.
            ICollection<LinkRealizationInfo> links = GetLinks();

            bw.WriteInt32(links.Count);
            // Every collected link must be a MergeLinkRealizationInfo, since the foreach casts
            // each LinkRealizationInfo to that type.
            foreach (MergeLinkRealizationInfo link in links)
            {
                Write(link, bw);
            }

            bw.WriteInt32(Data.Length);
            foreach (RevisionMerge revisionMerge in Data)
            {
                Write(revisionMerge, bw);
            }
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            if (br == null)
            {
                mData = new RevisionMerge[0];
                return;
            }

            int links_size = br.ReadInt32();
            Dictionary<long, MergeLinkRealizationInfo> links = new Dictionary<long, MergeLinkRealizationInfo>();
            for (int i = 0; i < links_size; i++)
            {
                MergeLinkRealizationInfo link = Read(br);
                // Dictionary.Add throws on a repeated Id; GetLinks keeps Ids unique on the writing
                // side.
                links.Add(link.Id, link);
            }

            int size = br.ReadInt32();
            List<RevisionMerge> revisionMerges = new List<RevisionMerge>();

            for (int i = 0; i < size; i++)
            {
                revisionMerges.Add(Read(br, links));
            }

            mData = revisionMerges.ToArray();
        }

        void Write(RevisionMerge revMerge, PlasticBinaryWriter bw)
        {
            bw.WriteInt64(revMerge.SrcRevId);
            bw.WriteInt64(revMerge.DstRevId);
            bw.WriteInt16((short)revMerge.Type);
            // -5 marks a merge with no link. On read, the lookup for it normally finds nothing and
            // leaves Link null.
            bw.WriteInt64(revMerge.Link != null ? revMerge.Link.Id : -5);
        }

        void Write(MergeLinkRealizationInfo link, PlasticBinaryWriter bw)
        {
            mSerializator.SerializeRepObjectInfo(link, bw);

            // source
            bw.WriteInt64(link.IdLink);
            bw.WriteString(link.LinkName);

            mSerializator.SerializeChangesetInfo(link.SourceObject as ChangesetInfo, bw);

            // destination
            mSerializator.SerializeChangesetInfo(link.DestinationObject as ChangesetInfo, bw);

            // A presence flag comes before the optional base, and Read checks it before reading a
            // third changeset.
            bw.WriteBool(link.BaseObject != null);
            if (link.BaseObject == null)
            {
                return;
            }

            mSerializator.SerializeChangesetInfo(link.BaseObject as ChangesetInfo, bw);
        }

        RevisionMerge Read(PlasticBinaryReader br, Dictionary<long, MergeLinkRealizationInfo> links)
        {
            RevisionMerge revMerge = new RevisionMerge();
            revMerge.SrcRevId = br.ReadInt64();
            revMerge.DstRevId = br.ReadInt64();
            revMerge.Type = (MergeChangeType)br.ReadInt16();
            long linkId = br.ReadInt64();
            // TryGetValue sets Link to null when the id is not in the table. This covers the -5
            // marker and links that GetLinks left out.
            links.TryGetValue(linkId, out revMerge.Link);
            return revMerge;
        }

        MergeLinkRealizationInfo Read(PlasticBinaryReader br)
        {
            MergeLinkRealizationInfo link = new MergeLinkRealizationInfo();

            mSerializator.DeserializeRepObjectInfo(link, br);

            // A link whose repository object Id reads as -5 ends the read early and returns null,
            // without reading the remaining link fields.
            if (link.Id == -5)
                return null;

            link.IdLink = br.ReadInt64();
            link.LinkName = br.ReadString();
            link.SourceObject = mSerializator.DeserializeChangesetInfo(br) as ChangesetInfo;
            link.DestinationObject = mSerializator.DeserializeChangesetInfo(br) as ChangesetInfo;

            if (br.ReadBoolean())
            {
                link.BaseObject = mSerializator.DeserializeChangesetInfo(br) as ChangesetInfo;
            }

            return link;
        }

        /// <summary>
        /// Collects distinct links by Id, keeping the first occurrence. Null links are skipped, and
        /// so are links with an empty name and no source or destination. Merges pointing at a
        /// skipped link still write its Id, so they read back with a null Link.
        /// </summary>
        ICollection<LinkRealizationInfo> GetLinks()
        {
            Dictionary<long, LinkRealizationInfo> uniqueLinks = new Dictionary<long, LinkRealizationInfo>();

            foreach (RevisionMerge revision in Data)
            {
                if (revision.Link == null)
                    continue;

                if (string.IsNullOrEmpty(revision.Link.LinkName) &&
                    revision.Link.SourceObject == null &&
                    revision.Link.DestinationObject == null)
                    continue;

                if (!uniqueLinks.ContainsKey(revision.Link.Id))
                    uniqueLinks.Add(revision.Link.Id, revision.Link);
            }

            return uniqueLinks.Values;
        }

        RevisionMerge[] mData;

        SerializedObjectManager mSerializator =
            new SerializedObjectManager(null, false, false);
    }
}
