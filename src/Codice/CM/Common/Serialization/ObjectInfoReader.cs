/*
 * Parses a finished DataPacket into a table from object id to its data: segment records become
 * ObjectDataInfo and directory records become DirectoryRevisionDataInfo. The table is filled on
 * the first ReadData call. Parsing ends by releasing the packet's pooled buffer, so later lookups
 * are served from the table.
 */
using System;
using System.Collections;
using System.IO;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Serialization
{
    public class ObjectInfoReader
    {
        DataPacket mPacket;
        Hashtable mObjects = new Hashtable();

        internal ObjectInfoReader(DataPacket packet)
        {
            mPacket = packet;
        }

        public BaseObjectDataInfo ReadData(
            long objId)
        {
            if (mObjects.Count == 0)
                BuildDataList();

            // Ids not found in the packet give null.
            return mObjects[objId] as BaseObjectDataInfo;
        }

        void BuildDataList()
        {
            if (mPacket==null)
                return;

            CmAssert.AssertTrue(!mPacket.IsWriting());

            MemoryStream ms = null;
            PlasticBinaryReader reader = null;

            try
            {
                ms = new MemoryStream(mPacket.GetBuffer());
                reader = new PlasticBinaryReader(ms);

                uint count = reader.ReadUInt32();
                for (uint i = 0; i < count; i++)
                {
                    short header = reader.ReadInt16(); // Object header

                    // Header 0 is a directory; any other header value is read as a data segment.
                    if (header == 0) // Directory
                    {
                        ReadDirectory(reader);
                        continue;
                    }

                    ReadData(reader);
                }
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

                if (ms != null)
                {
                    ms.Close();
                    ms = null;
                }

                // The packet's buffer is released even when parsing throws part way through.
                mPacket.ReleaseBuffer();
            }
        }

        void ReadData(PlasticBinaryReader reader)
        {
            ObjectDataInfo data = new ObjectDataInfo();

            long fidObj = reader.ReadInt64();
            data.CompressionType = (EnumCompressionType)reader.ReadInt16();
            // The segment number is read only to advance past it.
            reader.ReadInt64();

            data.bLastSegment = reader.ReadBoolean();

            int len = reader.ReadInt32();
            data.Data = new byte[len];

            if (len > 0)
                reader.Read(data.Data, 0, len);

            // A later record with the same id overwrites an earlier one, so only the last segment
            // read for an object is kept.
            mObjects[fidObj] = data;
        }

        void ReadDirectory(PlasticBinaryReader reader)
        {
            long fidObj = reader.ReadInt64();

            int numChildren = reader.ReadInt32();
            ChildItem[] children = new ChildItem[numChildren];

            for (int j = 0; j < numChildren; j++)
            {
                ChildItem child = SerializedObjectManager.DeserializeChildItem(reader) as ChildItem;
                children[j] = child;
            }

            DirectoryRevisionDataInfo dirData =
                new DirectoryRevisionDataInfo(children);

            mObjects[fidObj] = dirData;
        }
    }
}
