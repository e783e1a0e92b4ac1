using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text;

namespace Codice.GitRepo.Pack
{
    /// <summary>
    /// Creates a new git pack file, reading the objects from the git objects folder.
    /// for more information see: https://git-scm.com/book/es/v2/Git-Internals-Packfiles
    /// </summary>
    internal class GitPackBuilder
    {
        /// <summary>
        /// Creates a new instance of PackBuilder. The stream must be advanced to start writing
        /// at the proper position.
        /// </summary>
        /// <param name="stream">The stream to write to.</param>
        internal GitPackBuilder(Stream stream, string objectsFolder)
        {
            // The stream must be seekable and readable, because Flush rewinds it to patch the
            // object count and to hash the whole pack.
            mPackStream = stream;
            mObjectsFolder = objectsFolder;

            mShaProvider.Initialize();
        }

        /// <summary>
        /// Writes the git pack headers.
        /// </summary>
        internal void WriteHeaders()
        {
            // Pack signature then version 2, both as 4 big-endian bytes.
            WritePackBytes(Encoding.ASCII.GetBytes("PACK"), 0, 4);
            WritePackBytes(new byte[] { 0, 0, 0, 2 }, 0, 4);
            // Placeholder for the object count, overwritten at offset 8 by WriteCount once every
            // object has been added.
            WritePackBytes(new byte[] { 0, 0, 0, 0 }, 0, 4);
        }

        /// <summary>
        /// Adds a new object into the pack.
        /// </summary>
        internal void Add(string sha)
        {
            // Duplicate shas are written once, so the count in the header matches the entries in
            // the body.
            if (mPackedCache.ContainsKey(sha))
                return;

            // adding here avoids writting the entry if an exception
            // happens before while reading or writting.
            mPackedCache.Add(sha, null);

            WriteObjectInPackage(sha);
        }

        /// <summary>
        /// Writes remaining parts of the package (checksum and count)
        /// </summary>
        internal void Flush()
        {
            // The count comes from the cache, which also holds a sha whose write threw, so a
            // failed Add leaves the header count off by one.
            WriteCount(mPackedCache.Count, mPackStream);

            // Only the bytes before the current position are hashed, then the 20-byte checksum is
            // appended after them.
            byte[] checksum = CalculatePackSha(mShaProvider, mPackStream);
            WritePackBytes(checksum, 0, checksum.Length);
        }

        /// <summary>
        /// Writes the object into the pack.
        /// </summary>
        void WriteObjectInPackage(string sha)
        {
            string filePath = GetObjectFilePath(sha);

            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                const int NUM_HEADER_BYTES = 20;

                byte[] header = new byte[NUM_HEADER_BYTES];

                // A loose object file is zlib-compressed, so these 20 bytes are compressed data
                // and ReadHeader only finds a '\0' if the file holds the header uncompressed.
                int readBytes = stream.Read(header, 0, header.Length);

                ObjectMetadata metadata = ReadHeader(header);

                // Maybe there is a more elegant that doesn't involve
                // reading the initial bytes twice, but its not critical.
                WriteObjectHeader(metadata);

                // Bytes after the '\0' already read into the header buffer belong to the object
                // data and must be copied before the remaining file is streamed.
                WritePackBytes(header, metadata.DataIndex, readBytes - metadata.DataIndex);

                while (readBytes != 0)
                {
                    readBytes = stream.Read(ObjectDataBuffer, 0, ObjectDataBuffer.Length);
                    WritePackBytes(ObjectDataBuffer, 0, readBytes);
                }
            }
        }

        /// <summary>
        /// Reads the git object header to retrieve its type and length.
        /// The git header has the following format: "type lenght \0stream"
        /// </summary>
        ObjectMetadata ReadHeader(byte[] headerBytes)
        {
            string header = Encoding.ASCII.GetString(headerBytes);

            int index = header.IndexOf('\0');

            if (index == -1)
                throw new NotSupportedException(String.Format("git header '{0}' unexpected", header));

            header = header.Substring(0, index);

            String[] splittedHeader = header.Split(' ');

            bool isSplitted = splittedHeader.Length == 2;

            ObjectMetadata result = new ObjectMetadata();
            // Reads splittedHeader[1] before isSplitted is checked, so a header without a space
            // throws IndexOutOfRangeException rather than NotSupportedException.
            isSplitted &= Int64.TryParse(splittedHeader[1], out result.Length);

            if (!isSplitted)
                throw new NotSupportedException(String.Format("git header '{0}' is not supported", header));

            result.Type = GetObjectType(splittedHeader[0]);
            // The data starts right after the '\0'; for "blob 12\0" the index is 7 and the data
            // starts at 8.
            result.DataIndex = index + 1;

            return result;
        }

        /// <summary>
        /// Writes the object header, encoding the type and size using a chunk
        /// based mechanism.
        /// </summary>
        void WriteObjectHeader(ObjectMetadata metadata)
        {
            // Size encoding: the first byte holds 4 size bits after the 3 type bits, each later
            // byte 7 bits, and the MSB marks that another byte follows. Size 300 gives 0xBC (blob,
            // low bits 1100) then 0x12.
            long msize = metadata.Length;
            int headerChunksCount = GetLengthChunksCount(msize);
            byte[] header = new byte[headerChunksCount];

            for (int i = 0; i < headerChunksCount; i++)
            {
                byte val = 0;
                bool isNextChunk = i < headerChunksCount - 1;
                bool isFirstChunk = i == 0;

                if (isNextChunk)
                    val = 0x80; // set MSB bit to 1

                if (isFirstChunk)
                {
                    val = (byte)(val | GetByteTypeMask(metadata.Type));

                    val = (byte)(val | (byte)(msize & 0x0f));
                    msize = msize >> 4;
                }
                else
                {
                    val = (byte)(val | (byte)(msize & 0x7f));
                    msize = msize >> 7;
                }

                header[i] = val;
            }

            WritePackBytes(header, 0, header.Length);
        }

        /// <summary>
        /// Writes Git Pack number of objects at its position in the header.
        /// </summary>
        void WriteCount(int count, Stream stream)
        {
            // We save the current position
            long initialPosition = stream.Position;

            // Go to the proper position
            stream.Position = 8;

            byte[] countBytes = BitConverter.GetBytes(count);

            // The pack format stores the count big-endian.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(countBytes);

            stream.Write(countBytes, 0, 4);

            // Restores the position so the checksum is computed over everything written and
            // appended at the end.
            stream.Position = initialPosition;
        }

        /// <summary>
        /// Calculates the SHA of the current pack. The sha provider must
        /// be in 'Initialized' state before calling this method.
        /// </summary>
        byte[] CalculatePackSha(SHA1CryptoServiceProvider shaProvider, Stream stream)
        {
            long initialPosition = stream.Position;

            stream.Position = 0;

            // Reads mPackStream rather than the stream argument; both are the same object when
            // called from Flush.
            while (mPackStream.Position < initialPosition)
            {
                int readBytes = mPackStream.Read(ObjectDataBuffer, 0, ObjectDataBuffer.Length);
                // A read returning 0 before initialPosition would loop forever.
                mShaProvider.TransformBlock(ObjectDataBuffer, 0, readBytes, ObjectDataBuffer, 0);
            }

            // We need to call TransformFinalBlock to finalize the generation of
            // the SHA.
            mShaProvider.TransformFinalBlock(new byte[0], 0, 0);

            // The provider is finalized here, so Flush can be called only once per builder.
            return mShaProvider.Hash;
        }

        void WritePackBytes(byte[] buffer, int offset, int length)
        {
            mPackStream.Write(buffer, offset, length);
        }

        int GetLengthChunksCount(long size)
        {
            // One byte always exists; it carries the 4 low bits, each extra byte 7 more. Sizes 0
            // to 15 take 1 byte, 16 to 2047 take 2.
            int chunkCount = 1;

            size = size >> 4;

            while (size != 0)
            {
                size = size >> 7;
                chunkCount++;
            }

            return chunkCount;
        }

        string GetObjectFilePath(string sha)
        {
            // Loose objects live under a folder named by the first two hex characters of the sha.
            return Path.Combine(mObjectsFolder,
                                Path.Combine(sha.Substring(0, 2),
                                             sha.Substring(2)));
        }

        GitObjectType GetObjectType(string type)
        {
            switch (type)
            {
                case "blob":
                    return GitObjectType.Blob;
                case "tree":
                    return GitObjectType.Tree;
                case "commit":
                    return GitObjectType.Commit;
                case "tag":
                    return GitObjectType.Tag;
            }

            throw new NotSupportedException(String.Format("git type '{0}' is not supported", type));
        }

        byte GetByteTypeMask(GitObjectType type)
        {
            switch (type)
            {
                case GitObjectType.Commit:
                    // Type sits in bits 4 to 6 of the first header byte: commit 1, tree 2, blob 3,
                    // tag 4.
                    return (byte)0x10; // 0001 0000
                case GitObjectType.Tree:
                    return (byte)0x20; // 0010 0000
                case GitObjectType.Blob:
                    return (byte)0x30; // 0011 0000
                case GitObjectType.Tag:
                    return (byte)0x40; // 0100 0000
            }

            throw new NotSupportedException(String.Format("git type '{0}' is not supported", type));
        }

        class ObjectMetadata
        {
            internal GitObjectType Type;
            internal long Length;
            internal int DataIndex;
        }

        enum GitObjectType : int
        {
            Commit = 0,
            Blob = 1,
            Tree = 2,
            Tag = 3
        }

        byte[] ObjectDataBuffer = new byte[8192];
        Dictionary<string, object> mPackedCache = new Dictionary<string, object>();
        SHA1CryptoServiceProvider mShaProvider = new SHA1CryptoServiceProvider();

        Stream mPackStream;
        string mObjectsFolder;
    }
}
