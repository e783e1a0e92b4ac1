/*
 * Sets up server encryption and hands out per-server encryptors and decryptors by delegating every
 * call to AesEncryptionServiceProvider. Each call passes cryptedservers.conf under the server path
 * and the locator's Plastic server builder. The encryptor and decryptor getters make the identical
 * call and differ only in the interface they return.
 */
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Encryption;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Server.Encryption
{
    public static class DataCryptoServiceProvider
    {
        public static void SetServerEncryption(
            string server,
            EnumCompressionType encryptionType,
            string password)
        {
            AesEncryptionServiceProvider.SetServerEncryption(
                server,
                encryptionType,
                password,
                GetConfigurationFile(),
                ServiceLocator.GetBuildPlasticServer());
        }

        /// <summary>
        /// Reads the FIPS flag from ServerConf on every call rather than caching it. The returned
        /// service must convert to both IDataPacketDecryptor and IDataPacketEncryptor, since
        /// GetServerEncryptor returns the same call's result.
        /// </summary>
        public static IDataPacketDecryptor GetServerDecryptor(
            string server, bool bIsEncrytionNeeded)
        {
            return AesEncryptionServiceProvider.GetEncryptionService(
                server,
                bIsEncrytionNeeded,
                GetConfigurationFile(),
                ServerConf.Get().IsFIPSCompliant(),
                ServiceLocator.GetBuildPlasticServer());
        }

        public static IDataPacketEncryptor GetServerEncryptor(
            string server, bool bIsEncrytionNeeded)
        {
            return AesEncryptionServiceProvider.GetEncryptionService(
                server,
                bIsEncrytionNeeded,
                GetConfigurationFile(),
                ServerConf.Get().IsFIPSCompliant(),
                ServiceLocator.GetBuildPlasticServer());
        }

        /// <summary>
        /// Every public method resolves the same file, ServerPath.Get() joined with
        /// cryptedservers.conf, at call time.
        /// </summary>
        static string GetConfigurationFile()
        {
            return Path.Combine(
                ServerPath.Get(), CRYPTO_FILE);
        }

        const string CRYPTO_FILE = "cryptedservers.conf";
    }
}
