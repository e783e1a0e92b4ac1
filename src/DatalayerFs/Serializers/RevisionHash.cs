using System;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// A revision hash is the base64 text of a 16-byte MD5; rows keep the 16 bytes.
    /// </summary>
    internal static class RevisionHash
    {
        internal const int HashSize = 16;

        internal static unsafe string GetHashFromPByte(byte* pHash)
        {
            bool bIsEmpty = true;
            for (int i = 0; i < HashSize; i++)
            {
                if (pHash[i] == 0)
                    continue;

                bIsEmpty = false;
                break;
            }

            // Directories and revisions without data are stored without a hash.
            if (bIsEmpty)
                return string.Empty;

            return Convert.ToBase64String(new ReadOnlySpan<byte>(pHash, HashSize));
        }

        internal static unsafe void CopyHashToPByte(string hash, byte* pHash)
        {
            byte[] bytes = new byte[HashSize];
            if (!string.IsNullOrEmpty(hash) && !Convert.TryFromBase64String(hash, bytes, out int written))
                bytes = new byte[HashSize];

            ByteArrayCopier.Copy(bytes, pHash);
        }
    }
}
