/*
 * Rejects data stored with encryption by throwing a CmException keyed SERVER_ENCRYPTION_NEEDED
 * that names the full server taken from ServerSettings. One overload takes the compression type as
 * the enum and one as a raw short, each tested against its own mask, and any set bit under that
 * mask counts as encrypted.
 */
using Codice.CM.Common;
using System;

namespace Codice.CM.Server
{
    internal static class EncryptedData
    {
        internal static void CheckEncrypted(EnumCompressionType compression)
        {
            if (IsEncrypted(compression))
                throw BuildEncryptionNeededError();
        }

        internal static void CheckEncrypted(short compression)
        {
            if (IsEncrypted(compression))
                throw BuildEncryptionNeededError();
        }

        /// <summary>
        /// Callers throw the returned exception; ServerSettings is read each time one is built.
        /// </summary>
        internal static Exception BuildEncryptionNeededError()
        {
            return new CmException("SERVER_ENCRYPTION_NEEDED",
                ServerSettings.Get().GetFullServer());
        }

        static bool IsEncrypted(EnumCompressionType compression)
        {
            return (compression & ENCRYPTION_MASK) != 0;
        }

        private static bool IsEncrypted(short compression)
        {
            return (compression & SHORT_ENCRYPTION_MASK) != 0;
        }

        const EnumCompressionType ENCRYPTION_MASK =
            EnumCompressionType.Aes128 |
            EnumCompressionType.Aes192 |
            EnumCompressionType.Aes256;
        const short SHORT_ENCRYPTION_MASK = 3584;
    }
}
