/*
 * Checks CryptoServices only through its results. A reversibly ciphered password differs from its
 * input and clears back to it, and an encrypted one carries the "|SoC|" prefix and decrypts back.
 * The one-way hash repeats for the same input but changes with the input and with the FIPS flag.
 */
using Codice.Utils;
using Xunit;

namespace Tests.Foundations
{
    public class CryptoServicesTests
    {
        [Fact]
        public void ACipheredPasswordIsClearedAgain()
        {
            string cipher = CryptoServices.GetCipherPassword("s3cret pässword");

            Assert.NotEqual("s3cret pässword", cipher);
            Assert.Equal("s3cret pässword", CryptoServices.GetClearPassword(cipher));

            string encrypted = CryptoServices.GetEncryptedPassword("pfx-pwd");
            Assert.StartsWith("|SoC|", encrypted);
            Assert.Equal("pfx-pwd", CryptoServices.GetDecryptedPassword(encrypted));
            // Picks the encrypted value out of the Password field of a connection string.
            Assert.Equal(
                encrypted,
                CryptoServices.GetEncryptedPasswordString(
                    "Server=db;User Id=sa;Password=" + encrypted + ";Pooling=true"));
        }

        [Fact]
        public void DecryptedPasswordKeepsPlainValuesAndGivesNullForCorruptOnes()
        {
            Assert.Equal("plain", CryptoServices.GetDecryptedPassword("plain"));
            // A value without the prefix comes back unchanged, while a prefixed value that does
            // not decode gives null.
            Assert.Null(CryptoServices.GetDecryptedPassword("|SoC|not-a-cipher"));
        }

        [Fact]
        public void OneWayHashIsStableAndDependsOnTheFipsChoice()
        {
            string hash = CryptoServices.GetOneWayCipherPassword("pwd", false);

            Assert.Equal(hash, CryptoServices.GetOneWayCipherPassword("pwd", false));
            Assert.NotEqual("pwd", hash);
            Assert.NotEqual(hash, CryptoServices.GetOneWayCipherPassword("pwd2", false));
            Assert.NotEqual(hash, CryptoServices.GetOneWayCipherPassword("pwd", true));
        }
    }
}
