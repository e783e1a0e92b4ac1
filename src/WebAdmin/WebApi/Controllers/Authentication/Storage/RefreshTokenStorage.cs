/*
 * Keeps refresh token ids in a flat binary file of fixed 20-byte records, each a 4-byte user id
 * written by BinaryWriter followed by the 16 bytes of the Guid. Adding a token appends a record,
 * and a lookup scans the records from the start. Removal copies the records to keep into a ".tmp"
 * file beside the original, then deletes the original and renames the copy into place. One
 * ReaderWriterLockSlim shared by all calls lets lookups run together, while appends and rewrites
 * run alone.
 */
using System;
using System.IO;
using System.Threading;

using Codice.CM.Server;

namespace WebAdmin.WebApi.Controllers.Authentication.Storage
{
    static class RefreshTokenStorage
    {
        internal static void StoreToken(
            int userId,
            Guid tokenId,
            string file)
        {
            mLock.EnterWriteLock();
            try
            {
                // FileMode.Append creates the file when it is absent, so the first stored token
                // also creates the token file.
                using (FileStream fs = new FileStream(file, FileMode.Append, FileAccess.Write))
                using (BinaryWriter bw = new BinaryWriter(fs))
                {
                    bw.Write(userId);
                    bw.Write(tokenId.ToByteArray());
                }
            }
            finally
            {
                mLock.ExitWriteLock();
            }
        }

        internal static bool ExistToken(
            Guid tokenId,
            string file)
        {
            mLock.EnterReadLock();
            try
            {
                // No file yet means no token was ever stored, so every lookup fails.
                if (!File.Exists(file))
                    return false;

                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                using (BinaryReader br = new BinaryReader(fs))
                {
                    byte[] tokenIdBytes = tokenId.ToByteArray();
                    byte[] storedTokenBytes = new byte[TOKEN_SIZE];

                    while (fs.Position < fs.Length)
                    {
                        // The user id is read only to skip past it; matching is by token id alone.
                        br.ReadInt32();

                        fs.Read(storedTokenBytes, 0, storedTokenBytes.Length);

                        if (EqualByteArrays(tokenIdBytes, storedTokenBytes))
                            return true;
                    }

                    return false;
                }
            }
            finally
            {
                mLock.ExitReadLock();
            }
        }

        internal static void RemoveUserTokens(int userId, string file)
        {
            mLock.EnterWriteLock();
            try
            {
                if (!File.Exists(file))
                    return;

                // The temporary name is fixed, so the write lock is what keeps two rewrites from
                // using it at once.
                string tempFile = file + ".tmp";

                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                using (BinaryReader br = new BinaryReader(fs))
                using (FileStream tmp = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
                using (BinaryWriter bw = new BinaryWriter(tmp))
                {
                    byte[] storedTokenBytes = new byte[TOKEN_SIZE];

                    while (fs.Position < fs.Length)
                    {
                        int storedUserId = br.ReadInt32();

                        fs.Read(storedTokenBytes, 0, storedTokenBytes.Length);

                        // Drops every record of this user; e.g. a file with records for users 3, 5
                        // and 3 keeps only the one for 5.
                        if (storedUserId != userId)
                        {
                            bw.Write(storedUserId);
                            bw.Write(storedTokenBytes);
                        }
                    }
                }

                // Deleting first is needed because File.Move does not overwrite an existing
                // target.
                File.Delete(file);
                File.Move(tempFile, file);
            }
            finally
            {
                mLock.ExitWriteLock();
            }
        }

        internal static void RemoveToken(
            Guid tokenId, string file)
        {
            mLock.EnterWriteLock();
            try
            {
                if (!File.Exists(file))
                    return;

                string tempFile = file + ".tmp";

                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                using (BinaryReader br = new BinaryReader(fs))
                using (FileStream tmp = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
                using (BinaryWriter bw = new BinaryWriter(tmp))
                {
                    byte[] removableTokenBytes = tokenId.ToByteArray();
                    byte[] storedTokenBytes = new byte[TOKEN_SIZE];
                    // Only the first matching record is dropped; an id stored twice leaves one
                    // copy behind.
                    bool removed = false;

                    while (fs.Position < fs.Length)
                    {
                        int storedUserId = br.ReadInt32();

                        fs.Read(storedTokenBytes, 0, storedTokenBytes.Length);

                        if (!removed && EqualByteArrays(removableTokenBytes, storedTokenBytes))
                        {
                            removed = true;
                            continue;
                        }

                        bw.Write(storedUserId);
                        bw.Write(storedTokenBytes);
                    }
                }

                File.Delete(file);
                File.Move(tempFile, file);
            }
            finally
            {
                mLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Compares only src.Length bytes, so dst must be at least that long; both are 16 here.
        /// </summary>
        static bool EqualByteArrays(byte[] src, byte[] dst)
        {
            for (int i = 0; i < src.Length; i++)
                if (src[i] != dst[i])
                    return false;
            return true;
        }

        internal static string GetTokensFilePath()
        {
            return Path.Combine(ServerPath.Get(), "webui.tokens.conf");
        }

        /// <summary>
        /// Length of Guid.ToByteArray, which is the token part of each record.
        /// </summary>
        const int TOKEN_SIZE = 16;

        /// <summary>
        /// Static, so one lock is shared by every file path passed in rather than one lock per
        /// file.
        /// </summary>
        static ReaderWriterLockSlim mLock = new ReaderWriterLockSlim();
    }
}
