// Stands in for the pack indexer of the LibGit2Sharp fork the Git server code was written against
// (the stock package has none): reads a git pack from a stream, resolving its deltas, and writes
// the objects again as a pack without deltas plus its version 2 .idx, the form the server's own
// pack reader takes.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

using ICSharpCode.SharpZipLib.Zip.Compression;

namespace LibGit2Sharp
{
    internal class PackObject
    {
        internal int Type;
        internal byte[] Data;
        internal byte[] RawId;
    }

    internal static class PackFile
    {
        internal const int OBJ_COMMIT = 1;
        internal const int OBJ_TREE = 2;
        internal const int OBJ_BLOB = 3;
        internal const int OBJ_TAG = 4;
        const int OBJ_OFS_DELTA = 6;
        const int OBJ_REF_DELTA = 7;

        /// <summary>
        /// Reads a whole pack (header, objects and trailing checksum) and returns its objects with
        /// the deltas applied. Reads no byte past the pack's end.
        /// </summary>
        internal static List<PackObject> Read(Stream stream)
        {
            PackInput input = new PackInput(stream);

            byte[] header = input.ReadExact(12);
            if (Encoding.ASCII.GetString(header, 0, 4) != "PACK")
                throw new InvalidDataException("The pack signature is not valid");

            uint version = ReadUInt32(header, 4);
            if (version != 2 && version != 3)
                throw new InvalidDataException("Unsupported pack version " + version);

            uint count = ReadUInt32(header, 8);

            List<Entry> entries = new List<Entry>((int)count);
            Dictionary<long, Entry> byOffset = new Dictionary<long, Entry>();

            for (uint i = 0; i < count; i++)
            {
                Entry entry = new Entry();
                entry.Offset = input.Position;

                int b = input.ReadByte();
                entry.Type = (b >> 4) & 7;
                long size = b & 0x0f;
                int shift = 4;
                while ((b & 0x80) != 0)
                {
                    b = input.ReadByte();
                    size |= (long)(b & 0x7f) << shift;
                    shift += 7;
                }

                if (entry.Type == OBJ_OFS_DELTA)
                {
                    b = input.ReadByte();
                    long negative = b & 0x7f;
                    while ((b & 0x80) != 0)
                    {
                        b = input.ReadByte();
                        negative = ((negative + 1) << 7) | (long)(b & 0x7f);
                    }
                    entry.BaseOffset = entry.Offset - negative;
                }
                else if (entry.Type == OBJ_REF_DELTA)
                {
                    entry.BaseId = Hex(input.ReadExact(20));
                }

                entry.Data = input.Inflate(size);

                entries.Add(entry);
                byOffset[entry.Offset] = entry;
            }

            byte[] expected = input.CurrentHash();
            byte[] checksum = input.ReadExact(20);
            if (!AreEqual(expected, checksum))
                throw new InvalidDataException("The pack checksum does not match its content");

            Dictionary<string, Entry> byId = new Dictionary<string, Entry>();
            foreach (Entry entry in entries)
            {
                if (entry.Type < OBJ_OFS_DELTA)
                    SetId(entry, byId);
            }

            ResolveDeltas(entries, byOffset, byId);

            List<PackObject> result = new List<PackObject>(entries.Count);
            foreach (Entry entry in entries)
            {
                result.Add(new PackObject { Type = entry.Type, Data = entry.Data, RawId = entry.RawId });
            }

            return result;
        }

        /// <summary>
        /// Writes the objects as pack-SHA.pack and pack-SHA.idx in the folder, with no deltas,
        /// and returns the .idx path.
        /// </summary>
        internal static string Write(List<PackObject> objects, string folder)
        {
            Directory.CreateDirectory(folder);

            string tmpPack = Path.Combine(folder, "tmp-" + Guid.NewGuid().ToString("N") + ".pack");

            long[] offsets = new long[objects.Count];
            uint[] crcs = new uint[objects.Count];
            byte[] packChecksum;

            using (FileStream file = new FileStream(tmpPack, FileMode.CreateNew))
            using (IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA1))
            {
                byte[] header = new byte[12];
                Encoding.ASCII.GetBytes("PACK").CopyTo(header, 0);
                WriteUInt32(header, 4, 2);
                WriteUInt32(header, 8, (uint)objects.Count);
                WriteHashed(file, sha, header);

                for (int i = 0; i < objects.Count; i++)
                {
                    offsets[i] = file.Position;
                    byte[] entry = BuildEntry(objects[i]);
                    crcs[i] = Crc32(entry);
                    WriteHashed(file, sha, entry);
                }

                packChecksum = sha.GetHashAndReset();
                file.Write(packChecksum, 0, packChecksum.Length);
            }

            // The name comes from the checksum of this rewritten pack without deltas, so it
            // generally differs from the checksum that ended the received pack; libgit2's indexer
            // keeps the received pack data and names the pack after that pack's own checksum.
            string basePath = Path.Combine(folder, "pack-" + Hex(packChecksum));
            File.Move(tmpPack, basePath + ".pack", true);

            WriteIndex(basePath + ".idx", objects, offsets, crcs, packChecksum);

            return basePath + ".idx";
        }

        internal static byte[] ObjectId(int type, byte[] data)
        {
            using (IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA1))
            {
                sha.AppendData(Encoding.ASCII.GetBytes(TypeName(type) + " " + data.Length + "\0"));
                sha.AppendData(data);
                return sha.GetHashAndReset();
            }
        }

        internal static string Hex(byte[] bytes)
        {
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// Applies the deltas in passes until none is left. Offset deltas point backwards, so one
        /// pass resolves them; a ref delta may wait for its base to be resolved first. A base in
        /// no entry means a thin pack.
        /// </summary>
        static void ResolveDeltas(
            List<Entry> entries, Dictionary<long, Entry> byOffset, Dictionary<string, Entry> byId)
        {
            bool bProgress = true;
            while (bProgress)
            {
                bProgress = false;

                foreach (Entry entry in entries)
                {
                    if (entry.Type < OBJ_OFS_DELTA)
                        continue;

                    Entry baseEntry;
                    if (entry.Type == OBJ_OFS_DELTA)
                        byOffset.TryGetValue(entry.BaseOffset, out baseEntry);
                    else
                        byId.TryGetValue(entry.BaseId, out baseEntry);

                    if (baseEntry == null || baseEntry.Type >= OBJ_OFS_DELTA)
                        continue;

                    entry.Data = ApplyDelta(baseEntry.Data, entry.Data);
                    entry.Type = baseEntry.Type;
                    SetId(entry, byId);
                    bProgress = true;
                }
            }

            foreach (Entry entry in entries)
            {
                if (entry.Type >= OBJ_OFS_DELTA)
                    throw new InvalidDataException(
                        "The pack refers to an object it does not contain (thin packs are not accepted)");
            }
        }

        static void SetId(Entry entry, Dictionary<string, Entry> byId)
        {
            entry.RawId = ObjectId(entry.Type, entry.Data);
            byId[Hex(entry.RawId)] = entry;
        }

        static byte[] ApplyDelta(byte[] source, byte[] delta)
        {
            int pos = 0;
            long sourceSize = ReadDeltaSize(delta, ref pos);
            long targetSize = ReadDeltaSize(delta, ref pos);

            if (sourceSize != source.Length)
                throw new InvalidDataException("A delta does not match the size of its base");

            byte[] result = new byte[targetSize];
            int outPos = 0;

            while (pos < delta.Length)
            {
                int cmd = delta[pos++];

                if ((cmd & 0x80) != 0)
                {
                    long copyOffset = 0;
                    long copySize = 0;

                    for (int i = 0; i < 4; i++)
                    {
                        if ((cmd & (1 << i)) != 0)
                            copyOffset |= (long)delta[pos++] << (8 * i);
                    }

                    for (int i = 0; i < 3; i++)
                    {
                        if ((cmd & (0x10 << i)) != 0)
                            copySize |= (long)delta[pos++] << (8 * i);
                    }

                    if (copySize == 0)
                        copySize = 0x10000;

                    Buffer.BlockCopy(source, (int)copyOffset, result, outPos, (int)copySize);
                    outPos += (int)copySize;
                    continue;
                }

                if (cmd == 0)
                    throw new InvalidDataException("A delta has an invalid instruction");

                Buffer.BlockCopy(delta, pos, result, outPos, cmd);
                pos += cmd;
                outPos += cmd;
            }

            if (outPos != targetSize)
                throw new InvalidDataException("A delta does not give the size it declares");

            return result;
        }

        static long ReadDeltaSize(byte[] delta, ref int pos)
        {
            long size = 0;
            int shift = 0;
            int b;
            do
            {
                b = delta[pos++];
                size |= (long)(b & 0x7f) << shift;
                shift += 7;
            }
            while ((b & 0x80) != 0);

            return size;
        }

        static byte[] BuildEntry(PackObject obj)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                long size = obj.Data.Length;
                int b = (obj.Type << 4) | (int)(size & 0x0f);
                size >>= 4;
                while (size != 0)
                {
                    stream.WriteByte((byte)(b | 0x80));
                    b = (int)(size & 0x7f);
                    size >>= 7;
                }
                stream.WriteByte((byte)b);

                using (ZLibStream zlib = new ZLibStream(stream, CompressionLevel.Fastest, true))
                {
                    zlib.Write(obj.Data, 0, obj.Data.Length);
                }

                return stream.ToArray();
            }
        }

        static void WriteIndex(
            string idxPath, List<PackObject> objects, long[] offsets, uint[] crcs, byte[] packChecksum)
        {
            int[] order = new int[objects.Count];
            for (int i = 0; i < order.Length; i++)
                order[i] = i;

            Array.Sort(order, (x, y) => CompareIds(objects[x].RawId, objects[y].RawId));

            using (FileStream file = new FileStream(idxPath, FileMode.Create))
            using (IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA1))
            {
                byte[] word = new byte[4];

                WriteHashed(file, sha, new byte[] { 0xff, 0x74, 0x4f, 0x63, 0, 0, 0, 2 });

                int[] fanout = new int[256];
                foreach (PackObject obj in objects)
                    fanout[obj.RawId[0]]++;

                int total = 0;
                for (int i = 0; i < 256; i++)
                {
                    total += fanout[i];
                    WriteUInt32(word, 0, (uint)total);
                    WriteHashed(file, sha, word);
                }

                foreach (int i in order)
                    WriteHashed(file, sha, objects[i].RawId);

                foreach (int i in order)
                {
                    WriteUInt32(word, 0, crcs[i]);
                    WriteHashed(file, sha, word);
                }

                List<long> largeOffsets = new List<long>();
                foreach (int i in order)
                {
                    uint value = (uint)offsets[i];
                    if (offsets[i] >= 0x80000000L)
                    {
                        value = 0x80000000u | (uint)largeOffsets.Count;
                        largeOffsets.Add(offsets[i]);
                    }
                    WriteUInt32(word, 0, value);
                    WriteHashed(file, sha, word);
                }

                foreach (long offset in largeOffsets)
                {
                    WriteUInt32(word, 0, (uint)(offset >> 32));
                    WriteHashed(file, sha, word);
                    WriteUInt32(word, 0, (uint)offset);
                    WriteHashed(file, sha, word);
                }

                WriteHashed(file, sha, packChecksum);

                byte[] idxChecksum = sha.GetHashAndReset();
                file.Write(idxChecksum, 0, idxChecksum.Length);
            }
        }

        static int CompareIds(byte[] x, byte[] y)
        {
            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] != y[i])
                    return x[i].CompareTo(y[i]);
            }
            return 0;
        }

        static string TypeName(int type)
        {
            switch (type)
            {
                case OBJ_COMMIT: return "commit";
                case OBJ_TREE: return "tree";
                case OBJ_BLOB: return "blob";
                case OBJ_TAG: return "tag";
            }
            throw new InvalidDataException("Unknown git object type " + type);
        }

        static void WriteHashed(Stream stream, IncrementalHash sha, byte[] data)
        {
            sha.AppendData(data);
            stream.Write(data, 0, data.Length);
        }

        static uint ReadUInt32(byte[] buffer, int offset)
        {
            return (uint)(buffer[offset] << 24 | buffer[offset + 1] << 16
                | buffer[offset + 2] << 8 | buffer[offset + 3]);
        }

        static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        static bool AreEqual(byte[] x, byte[] y)
        {
            return CompareIds(x, y) == 0 && x.Length == y.Length;
        }

        static uint Crc32(byte[] data)
        {
            uint crc = 0xffffffffu;
            foreach (byte b in data)
                crc = CRC_TABLE[(crc ^ b) & 0xff] ^ (crc >> 8);
            return crc ^ 0xffffffffu;
        }

        static uint[] BuildCrcTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xedb88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        class Entry
        {
            internal long Offset;
            internal int Type;
            internal byte[] Data;
            internal long BaseOffset;
            internal string BaseId;
            internal byte[] RawId;
        }

        /// <summary>
        /// Buffered reading of the pack stream that hashes what it consumes and never asks the
        /// stream for bytes it does not need, so a client waiting for the answer is not blocked.
        /// </summary>
        class PackInput
        {
            internal PackInput(Stream stream)
            {
                mStream = stream;
            }

            internal long Position { get { return mPosition; } }

            internal int ReadByte()
            {
                if (mStart == mEnd)
                    Fill();

                byte result = mBuffer[mStart];
                Consume(1);
                return result;
            }

            internal byte[] ReadExact(int count)
            {
                byte[] result = new byte[count];
                int done = 0;
                while (done < count)
                {
                    if (mStart == mEnd)
                        Fill();

                    int n = Math.Min(count - done, mEnd - mStart);
                    Buffer.BlockCopy(mBuffer, mStart, result, done, n);
                    Consume(n);
                    done += n;
                }
                return result;
            }

            internal byte[] Inflate(long size)
            {
                byte[] result = new byte[size];
                Inflater inflater = new Inflater();

                int outPos = 0;
                int given = 0;

                while (!inflater.IsFinished)
                {
                    if (inflater.IsNeedingInput)
                    {
                        if (given > 0)
                            Consume(given);

                        if (mStart == mEnd)
                            Fill();

                        given = mEnd - mStart;
                        inflater.SetInput(mBuffer, mStart, given);
                    }

                    int n = outPos < result.Length
                        ? inflater.Inflate(result, outPos, result.Length - outPos)
                        : inflater.Inflate(mOverflow, 0, mOverflow.Length);

                    if (outPos >= result.Length && n > 0)
                        throw new InvalidDataException("A pack object is bigger than it declares");

                    outPos += n;
                }

                Consume(given - inflater.RemainingInput);

                if (outPos != size)
                    throw new InvalidDataException("A pack object is smaller than it declares");

                return result;
            }

            internal byte[] CurrentHash()
            {
                return mSha.GetCurrentHash();
            }

            void Consume(int count)
            {
                mSha.AppendData(mBuffer, mStart, count);
                mStart += count;
                mPosition += count;
            }

            void Fill()
            {
                mStart = 0;
                mEnd = mStream.Read(mBuffer, 0, mBuffer.Length);
                if (mEnd <= 0)
                {
                    mEnd = 0;
                    throw new EndOfStreamException("The pack ended before its last object");
                }
            }

            readonly Stream mStream;
            readonly byte[] mBuffer = new byte[64 * 1024];
            readonly byte[] mOverflow = new byte[1];
            readonly IncrementalHash mSha = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
            int mStart;
            int mEnd;
            long mPosition;
        }

        static readonly uint[] CRC_TABLE = BuildCrcTable();
    }
}
