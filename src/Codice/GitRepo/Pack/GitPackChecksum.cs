/*
 * Checks that a git pack file's trailing 20-byte SHA-1 checksum matches the SHA-1 of all the bytes
 * before it. Verify opens the file once and relies on call order: CalculatePackChecksum hashes
 * exactly length minus 20 bytes, which leaves the stream at the stored checksum that
 * ReadPackChecksum then reads. Any mismatch throws.
 */
using System;
using System.IO;
using SHA = System.Security.Cryptography.SHA1CryptoServiceProvider;

namespace Codice.GitRepo.Pack
{
    static class GitPackChecksum
    {
        internal static void Verify(string packFile)
        {
            byte[] calculatedChecksum;
            byte[] resultChecksum;

            using (FileStream stream = new FileStream(packFile, FileMode.Open, FileAccess.Read))
            {
                calculatedChecksum = CalculatePackChecksum(stream);
                resultChecksum = ReadPackChecksum(stream);
            }

            // Compares byte by byte and throws on the first byte that differs.
            for (int i = 0; i < CHECKSUM_SIZE; i++)
            {
                if (calculatedChecksum[i] != resultChecksum[i])
                    throw new Exception("The pack file is corrupt, checksum does not match. Please retry the operation.");
            }
        }

        static byte[] CalculatePackChecksum(System.IO.Stream stream)
        {
            using (SHA shaProvider = new SHA())
            {
                // Only the bytes before the trailing checksum are hashed. A file shorter than 20
                // bytes is rejected.
                long dataLength = stream.Length - CHECKSUM_SIZE;

                if (dataLength < 0)
                    throw new Exception("the pack file doesn't have the minimun legnth");

                long remainingBytes = 0;

                byte[] buffer = new byte[1048576];

                while(remainingBytes < dataLength)
                {
                    long bytesForSha = dataLength - remainingBytes;
                    // Each read is capped by the bytes still to hash, so the stream never goes
                    // past the checksum. For example, 1,500,000 data bytes are read as 1,048,576
                    // and then 451,424.
                    int lastChunkSize = buffer.Length < bytesForSha ? buffer.Length : (int)bytesForSha;

                    int readBytes = stream.Read(buffer, 0, lastChunkSize);
                    remainingBytes = remainingBytes + readBytes;
                    shaProvider.TransformBlock(buffer, 0, readBytes, buffer, 0);
                }

                // We need to call TransformFinalBlock to finalize the generation of
                // the SHA.
                shaProvider.TransformFinalBlock(new byte[0], 0, 0);

                return shaProvider.Hash;
            }
        }

        static byte[] ReadPackChecksum(Stream stream)
        {
            byte[] storedChecksum = new byte[CHECKSUM_SIZE];

            int totalBytes = 0;

            // Loops because Stream.Read may return fewer bytes than requested.
            while (totalBytes < CHECKSUM_SIZE)
            {
                int bytesRemaining = CHECKSUM_SIZE - totalBytes;

                int currentRead = stream.Read(storedChecksum, totalBytes, bytesRemaining);

                totalBytes = totalBytes + currentRead;
            }

            return storedChecksum;
        }

        internal const int CHECKSUM_SIZE = 20;
    }
}
