using System;
using System.IO;
using System.Collections.Generic;

using Codice.Utils;

namespace Codice.GitRepo.Pack
{
    static class GitPackReader
    {
        /// <summary>
        /// Given the ".pack" path it returns all the objects contained by the apck.
        /// </summary>
        /// <param name="packPath">.pack path</param>
        internal static List<GitPackObject> ReadObjectsTable(string packPath)
        {
            // packPath has no extension; both files share that base name.
            List<GitPackObject> result = ReadObjectsAndOffsetsFromIndexFile(packPath + ".idx");

            FillObjectInfoFromPackFile(result, packPath + ".pack");

            return result;
        }

        static List<GitPackObject> ReadObjectsAndOffsetsFromIndexFile(string idxPath)
        {
            List<GitPackObject> result = new List<GitPackObject>();

            // At this moment this reader (v2) has these conditions:
            // - we only process ONE .pack file per .idx file
            //   - the idx contains the offsets referencing the commits in the pack file
            //     therefore if there were other objects in the pack file they would not
            //     be indexed in the idx.
            using (FileStream stream = new FileStream(idxPath, FileMode.Open, FileAccess.Read))
            {
                // We skip the following information:
                // 4 bytes for the magic number
                // 4 bytes for the version
                // 256 * 4 big endian network init this table contains the number of
                // objects for each first byte of its sha.
                // mat[0] => number of objects starting in sha 00
                // mat[1] => number of objects starting in sha 01
                // mat[i] >= mat[i - 1] => pattern for the table below (integers)
                stream.Position = 1028;

                byte[] intBuffer = new byte[4];

                Read(stream, intBuffer, intBuffer.Length);

                if (BitConverter.IsLittleEndian)
                    Array.Reverse(intBuffer);

                uint totalObjectsInPackFile = BitConverter.ToUInt32(intBuffer, 0);

                byte[] shaBuffer = new byte[20];

                // Reading all the ShAs to the result list
                for (uint i = 0; i < totalObjectsInPackFile; ++i)
                {
                    Read(stream, shaBuffer, shaBuffer.Length);

                    GitPackObject obj = new GitPackObject();

                    obj.Sha = GetSha(shaBuffer);

                    result.Add(obj);
                }

                // Now we locate the object offsets. We skip:
                // 4 * NUM OBJECTS  byte checksums
                stream.Position += totalObjectsInPackFile * 4;

                // From now, we have the list of objects from the idx file. In the next steps we are going to find
                // the offset of each object in the position in the package file
                // Objects are not ordered in the package, therefore we'll need to order it after loading it.
                List<int> v64offsetObjectIndexes = new List<int>();

                // 4 bytes per each object
                byte[] v32Buffer = new byte[4];

                // To store the objects offset in the "package file" we must read each of the four byte chunks.
                // If the most significant bit is disabled in the first byte we have the offset of the object.
                // Otherwise the offset of the object is located in the 'Offset v64' table.
                for (int i = 0; i < (long)totalObjectsInPackFile; i++)
                {
                    Read(stream, v32Buffer, v32Buffer.Length);

                    // An offset with the MSB set is an index into the 8-byte offset table that
                    // follows, read in the same order as entries are met.
                    bool useV64 = IsMostSignificantBitEnabled(v32Buffer[0]);

                    if (useV64)
                    {
                        v64offsetObjectIndexes.Add(i);
                        continue;
                    }

                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(v32Buffer);

                    result[i].PackOffset = BitConverter.ToInt32(v32Buffer, 0);
                }

                v32Buffer = new byte[8]; // reset to v64 length

                // Reading from the 'Offset v64' table
                foreach (int offsetIndex in v64offsetObjectIndexes)
                {
                    Read(stream, v32Buffer, v32Buffer.Length);

                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(v32Buffer);

                    result[offsetIndex].PackOffset = BitConverter.ToInt64(v32Buffer, 0);
                }
            }

            // Sorting by offset lets each object's data length be derived from the next object's
            // start.
            result.Sort(new OffsetComparer());

            return result;
        }

        static void FillObjectInfoFromPackFile(List<GitPackObject> result, string packPath)
        {
            // After this method every GitPackObject will be filled with the info stored
            // starting in PackOffset.
            using (FileStream stream = new FileStream(packPath, FileMode.Open, FileAccess.Read))
            {
                for (int i = 0; i < result.Count; i++)
                {
                    GitPackObject obj = result[i];
                    stream.Position = obj.PackOffset;

                    obj.Type = ReadHeader(stream, out obj.Length);
                    obj.PackDataOffset = stream.Position;

                    if (i == result.Count - 1)
                        // For the last object we must remove the sha checksum at the end of the
                        // pack file.
                        obj.PackDataLength = stream.Length - GitPackChecksum.CHECKSUM_SIZE - obj.PackDataOffset;
                    else
                        obj.PackDataLength = result[i + 1].PackOffset - obj.PackDataOffset;
                }
            }
        }

        static GitObjectType ReadHeader(Stream stream, out long objLength)
        {
            /*
             * This code is based on the description at:
             http://codewiki.wikidot.com/chapter-git:packed-format
             http://www.codeproject.com/Articles/25093/Reading-your-Git-Pack-Files-and-Meeting-Deltas
             */

            GitObjectType objectType = GitObjectType.Blob;

            objLength = 0;

            // indicates if it's the first byte reading preparing the data
            int byteIndex = -1;

            bool isNextChunk = true;

            while (isNextChunk)
            {
                byteIndex++;

                // ReadByte returns -1 at end of stream, which casts to 0xFF and keeps the loop
                // going.
                byte chunk = (byte)stream.ReadByte();

                isNextChunk = IsMostSignificantBitEnabled(chunk);

                if (byteIndex == 0)
                {
                    // Configure the object type
                    //
                    // Object types in Git pack: 1 (commit), 2 (tree), 3 (blob) and 4 (tag) are the
                    // base object types. 6 (offset delta) and 7 (ref delta) contain "delta" objects,
                    // which are not supported.
                    objectType = GetObjectType(chunk);

                    // First byte: bits 4 to 6 are the type, bits 0 to 3 the lowest size bits.
                    objLength = chunk & 0xf;

                    continue;
                }

                chunk &= 0x7f; // 0111 1111 quits the most significant byte

                // Byte n adds 7 bits shifted by 4 + 7*(n-1); bytes 0x95 0x0A give 5 + (10 << 4) =
                // 165.
                objLength = objLength + ((long)chunk << (4 + 7 * (byteIndex - 1)));
            }

            return objectType;
        }

        static bool IsMostSignificantBitEnabled(byte msb)
        {
            const byte MOST_SIGNIFICANT_BIT_MAST = 0x80;

            return (msb & MOST_SIGNIFICANT_BIT_MAST) == MOST_SIGNIFICANT_BIT_MAST;
        }

        static void Read(Stream stream, byte[] buffer, int count)
        {
            int readBytes = 0;
            int totalBytesRead = 0;

            // Loops because Stream.Read may return fewer bytes than requested; throws if the
            // stream ends early.
            do
            {
                readBytes = stream.Read(buffer, totalBytesRead, count - totalBytesRead);
                totalBytesRead += readBytes;
            }
            while (readBytes != 0 && totalBytesRead < count);

            if (totalBytesRead == count)
                return;

            throw new Exception(String.Format("Only {0} bytes were read from the stream. Expected {1} bytes.",
                totalBytesRead,
                count));
        }

        static string GetSha(byte[] bytes)
        {
            LibGit2Sharp.ObjectId oid = new LibGit2Sharp.ObjectId(bytes);
            return oid.Sha;
        }

        static GitObjectType GetObjectType(byte chunk)
        {
            // Types 6 and 7 are deltas and 0 and 5 are invalid; all of them throw here.
            byte type = (byte)(chunk & 0x70); // uses 0111 masking

            switch(type)
            {
                case 0x10: // 0001 0000
                    return GitObjectType.Commit;
                case 0x20: // 0010 0000
                    return GitObjectType.Tree;
                case 0x30: // 0011 0000
                    return GitObjectType.Blob;
                case 0x40: // 0100 0000
                    return GitObjectType.Tag;
            }

            throw new NotSupportedException(
                "git deltas are not supported. " +
                "Please, set the 'pack.window 0' config variable or run an 'git repack -a -f -d' command.");
        }

        class OffsetComparer : IComparer<GitPackObject>
        {
            public int Compare(GitPackObject x, GitPackObject y)
            {
                return x.PackOffset.CompareTo(y.PackOffset);
            }
        }
    }
}
