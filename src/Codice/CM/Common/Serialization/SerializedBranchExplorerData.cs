/*
 * A DataSet that replaces the default serialization with a compact binary layout under a "data"
 * entry. The stream holds a map from numeric keys to SEID objects, then a table count, then each
 * table's name, row count and rows, with a fixed field order for each of four known table names.
 * Each table kind has a write method and a read method that must keep the same field order. On
 * reading, the Changesets owner key is swapped for the SEID's Data from the map read earlier,
 * which is why the map is written first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;

using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    [Serializable]
    public class SerializedBranchExplorerData : DataSet, ISerializable
    {
        /// <summary>
        /// Both constructors create this on first use, since the deserialization constructor does
        /// not go through the parameterless one.
        /// </summary>
        static ILog mLog;

        public Dictionary<long, SEID> Seids
        {
            get { return mSeids; }
            set { mSeids = value; }
        }

        /// <summary>
        /// Every value in a Changesets FIDOWNER column must be a key here before serializing, or
        /// reading the stream back will fail.
        /// </summary>
        public Dictionary<long, SEID> mSeids = new Dictionary<long, SEID>();

        public SerializedBranchExplorerData()
        {
            if (mLog == null)
                mLog = LogManager.GetLogger("BrEx");

            // The invariant locale keeps string comparison and sorting inside the set independent
            // of the machine's culture.
            Locale = CultureInfo.InvariantCulture;
        }

        public SerializedBranchExplorerData(SerializationInfo si, StreamingContext context)
        {
            if (mLog == null)
                mLog = LogManager.GetLogger("BrEx");

            Locale = CultureInfo.InvariantCulture;

            byte[] data = si.GetValue("data", typeof(byte[])) as byte[];

            // A missing payload leaves an empty set with no tables and an empty SEID map.
            if (data == null)
                return;

            using (MemoryStream stream = new MemoryStream(data))
            {
                PlasticBinaryReader reader = new PlasticBinaryReader(stream);
                Deserialize(reader);
                reader.Close();
            }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);

                long ini = Environment.TickCount;
                Serialize(writer);
                // The whole internal buffer is stored, trailing unused capacity included; reading
                // is driven by the counts inside the stream, so those extra bytes are never
                // reached.
                info.AddValue("data", stream.GetBuffer());

                mLog.DebugFormat("BrEx serialization {0} ms, {1} bytes",
                    Environment.TickCount - ini, stream.Length);

                writer.Close();
            }
        }

        void Serialize(PlasticBinaryWriter writer)
        {
            int tablesCount = Tables.Count;

            SerializeSeids(writer);

            writer.WriteInt32(tablesCount);

            for (int i = 0; i < tablesCount; i++)
                SerializeTable(writer, Tables[i]);
        }

        void SerializeSeids(PlasticBinaryWriter writer)
        {
            writer.WriteInt32(Seids.Count);

            foreach (long key in Seids.Keys)
            {
                SEID seid = Seids[key];
                writer.WriteInt64(key);
                SerializedSecurityObjectManager.SerializeSEID(seid, writer);
            }
        }

        void Deserialize(PlasticBinaryReader reader)
        {
            long ini = Environment.TickCount;

            DeserializeSeids(reader);

            int tablesCount = reader.ReadInt32();

            for (int i = 0; i < tablesCount; i++)
                DeserializeTable(reader);

            mLog.DebugFormat("BrEx deserialization {0}ms", Environment.TickCount - ini);
        }

        void DeserializeSeids(PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            // Clearing first makes the map hold only what the stream carries; a duplicate key in
            // the stream would make Add throw.
            mSeids.Clear();

            for (int i = 0; i < count; i++)
            {
                long key = reader.ReadInt64();
                mSeids.Add(key, SerializedSecurityObjectManager.DeserializeSEID(reader));
            }
        }

        void SerializeTable(PlasticBinaryWriter writer, DataTable t)
        {
            writer.WriteString(t.TableName);
            // The row count is written here for every table, but it is read back inside each
            // per-table read method rather than in DeserializeTable.
            writer.WriteInt32(t.Rows.Count);

            switch (t.TableName)
            {
                case "Branches":
                    SerializeBranches(writer, t);
                    break;
                case "Changesets":
                    SerializeChangesets(writer, t);
                    break;
                case "Labels":
                    SerializeLabels(writer, t);
                    break;
                case "Links":
                    SerializeLinks(writer, t);
                    break;
            }
        }

        void DeserializeTable(PlasticBinaryReader reader)
        {
            // The table gets its columns only from the per-table read method chosen by the name
            // read from the stream.
            DataTable t = new DataTable();
            t.Locale = CultureInfo.InvariantCulture;
            t.TableName = reader.ReadString();

            switch (t.TableName)
            {
                case "Branches":
                    DeserializeBranches(reader, t);
                    break;
                case "Changesets":
                    DeserializeChangesets(reader, t);
                    break;
                case "Labels":
                    DeserializeLabels(reader, t);
                    break;
                case "Links":
                    DeserializeLinks(reader, t);
                    break;
            }

            Tables.Add(t);
        }

        void SerializeBranches(PlasticBinaryWriter writer, DataTable t)
        {
            foreach (DataRow row in t.Rows)
            {
                // Convert.ToInt64 accepts any numeric column type but throws on DBNull, so these
                // columns must hold values in every row.
                writer.WriteInt64(Convert.ToInt64(row["BRID"]));
                writer.WriteInt64(Convert.ToInt64(row["BRPARENT"]));
                writer.WriteInt64(Convert.ToInt64(row["HEADCS"]));
                writer.WriteString(Convert.ToString(row["BRNAME"]));
                // BRDATE may hold either a DateTime or a FILETIME long; ConvertDateTimeToTicks
                // turns both into DateTime ticks.
                writer.WriteInt64(ConvertDateTimeToTicks(row["BRDATE"]));
                writer.WriteInt64(Convert.ToInt64(row["GUIDHIGH"]));
                writer.WriteInt64(Convert.ToInt64(row["GUIDLOW"]));
            }
        }

        void DeserializeBranches(PlasticBinaryReader reader, DataTable t)
        {
            // Columns are added in exactly the order the fields were written, because each row is
            // built from a positional object array.
            t.Columns.Add("BRID", typeof(long));
            t.Columns.Add("BRPARENT", typeof(long));
            t.Columns.Add("HEADCS", typeof(long));
            t.Columns.Add("BRNAME", typeof(string));
            t.Columns.Add("BRDATE", typeof(DateTime));
            t.Columns.Add("GUIDHIGH", typeof(long));
            t.Columns.Add("GUIDLOW", typeof(long));

            int count = reader.ReadInt32();

            for (int i = 0; i < count; i++)
            {
                // Array initializer elements are evaluated left to right, so the reads happen in
                // the same order as the writes.
                t.Rows.Add(new object[] {
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    reader.ReadString(),
                    new DateTime(reader.ReadInt64()),
                    reader.ReadInt64(),
                    reader.ReadInt64() });
            }
        }

        void SerializeChangesets(PlasticBinaryWriter writer, DataTable t)
        {
            foreach (DataRow row in t.Rows)
            {
                writer.WriteInt64(Convert.ToInt64(row["IOBJID"]));
                writer.WriteInt64(Convert.ToInt64(row["ICHANGESETID"]));
                // The owner is written as a key into Seids, not as owner data.
                writer.WriteInt64(Convert.ToInt64(row["FIDOWNER"]));
                writer.WriteInt64(Convert.ToInt64(row["IPARENTID"]));
                writer.WriteInt64(Convert.ToInt64(row["FIDBRANCH"]));
                writer.WriteInt64(ConvertDateTimeToTicks(row["DTIMESTAMP"]));
                writer.WriteString(Convert.ToString(row["SSERVER"]));
                writer.WriteString(Convert.ToString(row["SREPOSITORY"]));
                writer.WriteInt64(Convert.ToInt64(row["IGUIDHIGH"]));
                writer.WriteInt64(Convert.ToInt64(row["IGUIDLOW"]));
            }
        }

        void DeserializeChangesets(PlasticBinaryReader reader, DataTable t)
        {
            t.Columns.Add("IOBJID", typeof(long));
            t.Columns.Add("ICHANGESETID", typeof(long));
            // SEIDDATA sits in the third position, where FIDOWNER was written, and holds the
            // SEID's Data instead of the key.
            t.Columns.Add("SEIDDATA", typeof(string));
            t.Columns.Add("IPARENTID", typeof(long));
            t.Columns.Add("FIDBRANCH", typeof(long));
            t.Columns.Add("DTIMESTAMP", typeof(DateTime));
            t.Columns.Add("SSERVER", typeof(string));
            t.Columns.Add("SREPOSITORY", typeof(string));
            t.Columns.Add("IGUIDHIGH", typeof(long));
            t.Columns.Add("IGUIDLOW", typeof(long));

            int count = reader.ReadInt32();

            for (int i = 0; i < count; i++)
            {
                // The third value reads a key and at once replaces it with mSeids[key].Data. For
                // example, a row written with FIDOWNER 7 comes back with mSeids[7].Data in
                // SEIDDATA. A key missing from the map throws KeyNotFoundException.
                t.Rows.Add(new object[] {
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    mSeids[reader.ReadInt64()].Data,
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    new DateTime(reader.ReadInt64()),
                    reader.ReadString(),
                    reader.ReadString(),
                    reader.ReadInt64(),
                    reader.ReadInt64() });
            }
        }

        void SerializeLabels(PlasticBinaryWriter writer, DataTable t)
        {
            foreach (DataRow row in t.Rows)
            {
                writer.WriteInt64(Convert.ToInt64(row["LBID"]));
                writer.WriteString(Convert.ToString(row["LBNAME"]));
                writer.WriteInt64(ConvertDateTimeToTicks(row["LBDATE"]));
                writer.WriteInt64(Convert.ToInt64(row["CSETID"]));
                writer.WriteInt64(Convert.ToInt64(row["BRID"]));
                writer.WriteInt64(Convert.ToInt64(row["GUIDHIGH"]));
                writer.WriteInt64(Convert.ToInt64(row["GUIDLOW"]));
            }
        }

        void DeserializeLabels(PlasticBinaryReader reader, DataTable t)
        {
            t.Columns.Add("LBID", typeof(long));
            t.Columns.Add("LBNAME", typeof(string));
            t.Columns.Add("LBDATE", typeof(DateTime));
            t.Columns.Add("CSETID", typeof(long));
            t.Columns.Add("BRID", typeof(long));
            t.Columns.Add("GUIDHIGH", typeof(long));
            t.Columns.Add("GUIDLOW", typeof(long));

            int count = reader.ReadInt32();

            for (int i = 0; i < count; i++)
            {
                t.Rows.Add(new object[] {
                    reader.ReadInt64(),
                    reader.ReadString(),
                    new DateTime(reader.ReadInt64()),
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    reader.ReadInt64() });
            }
        }

        /// <summary>
        /// Each link is seven plain fields, six Int64 values and then the name, and
        /// DeserializeLinks reads them back in that order.
        /// </summary>
        void SerializeLinks(PlasticBinaryWriter writer, DataTable t)
        {
            foreach (DataRow row in t.Rows)
            {
                writer.WriteInt64(Convert.ToInt64(row["LINKGUIDHIGH"]));
                writer.WriteInt64(Convert.ToInt64(row["LINKGUIDLOW"]));
                writer.WriteInt64(Convert.ToInt64(row["SRCGUIDHIGH"]));
                writer.WriteInt64(Convert.ToInt64(row["SRCGUIDLOW"]));
                writer.WriteInt64(Convert.ToInt64(row["DSTGUIDHIGH"]));
                writer.WriteInt64(Convert.ToInt64(row["DSTGUIDLOW"]));
                writer.WriteString(Convert.ToString(row["LINKNAME"]));
            }
        }

        void DeserializeLinks(PlasticBinaryReader reader, DataTable t)
        {
            t.Columns.Add("LINKGUIDHIGH", typeof(long));
            t.Columns.Add("LINKGUIDLOW", typeof(long));
            t.Columns.Add("SRCGUIDHIGH", typeof(long));
            t.Columns.Add("SRCGUIDLOW", typeof(long));
            t.Columns.Add("DSTGUIDHIGH", typeof(long));
            t.Columns.Add("DSTGUIDLOW", typeof(long));
            t.Columns.Add("LINKNAME", typeof(string));

            int count = reader.ReadInt32();

            for (int i = 0; i < count; i++)
            {
                t.Rows.Add(new object[] {
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    reader.ReadString() });
            }
        }

        /// <summary>
        /// A DateTime gives its Ticks. Anything else must be a boxed long holding a UTC FILETIME,
        /// counted in 100-nanosecond units from a different epoch, which is converted so that both
        /// forms come out as DateTime ticks. The (long) unboxing throws for an int, a DBNull or any
        /// other type. On reading, new DateTime(ticks) produces a value whose Kind is Unspecified.
        /// </summary>
        long ConvertDateTimeToTicks(object o)
        {
            if (o is DateTime)
                return ((DateTime)o).Ticks;

            return DateTime.FromFileTimeUtc((long)o).Ticks;
        }
    }
}
