/*
 * Loads a license from a file or byte array whose first SIGNATURE_LEN bytes are a DSA signature
 * and whose remaining bytes are Triple DES encrypted XML. Both read paths split the bytes and pass
 * them to DoReadLicenseData. It optionally checks the signature against an MD5 hash of the
 * encrypted bytes using the embedded public key, then decrypts with the fixed key and IV. Finally
 * it deserializes LicenseData and shifts its dates to local time. Failures are reported as a null
 * result rather than thrown.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;

using Codice.LogWrapper;
using Codice.CM.Common;

namespace Codice.CM.License
{
    public static class LicenseReader
    {
        public static LicenseData ReadLicenseData(string LicenseFile)
        {
            // Signature checking is on by default; only the two-argument overloads can skip it.
            return ReadLicenseData(LicenseFile, true);
        }

        public static LicenseData ReadLicenseData(string LicenseFile, bool bVerifySignature)
        {
            try
            {
                byte[] licensecrypted;
                byte[] signature;
                // The layout is signature first, then payload: a 100-byte file gives a 40-byte
                // signature and a 60-byte payload. A file shorter than SIGNATURE_LEN makes the
                // payload length negative, which throws and lands in the catch below.
                using (FileStream file = new FileStream(LicenseFile, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    //Firstable we read the signature
                    signature = new byte[SIGNATURE_LEN];
                    file.Read(signature, 0, SIGNATURE_LEN);
                    //Then the file data
                    licensecrypted = new byte[file.Length - SIGNATURE_LEN];
                    file.Read(licensecrypted, 0, licensecrypted.Length);
                }
                return DoReadLicenseData(licensecrypted, signature, bVerifySignature);
            }
            catch (Exception ex)
            {
                // Errors opening or reading the file become null, so callers only need to test for
                // null.
                log.ErrorFormat("There was an error reading the license from a file: {0}", ex.Message);
                log.DebugFormat("Stack trace: {0}{1}", Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        public static LicenseData ReadLicenseData(byte[] licensedata, bool bVerifySignature)
        {
            // A buffer of SIGNATURE_LEN bytes or fewer is rejected before any copy, since it would
            // leave no payload.
            if (licensedata == null || licensedata.Length <= SIGNATURE_LEN)
            {
                log.Error("License could not be read from an incorrect byte array.");
                return null;
            }

            // For a 100-byte buffer, bytes 0 to 39 become the signature and bytes 40 to 99 become
            // the 60-byte encrypted payload.
            byte[] signature = new byte[SIGNATURE_LEN];
            byte[] licensecrypted = new byte[licensedata.Length - SIGNATURE_LEN];

            //Signature is the first bytes of license
            System.Array.Copy(licensedata, signature, SIGNATURE_LEN);
            //Rest of license content is appended
            System.Array.Copy(licensedata, SIGNATURE_LEN, licensecrypted, 0, licensecrypted.Length);

            return DoReadLicenseData(licensecrypted, signature, bVerifySignature);
        }
        
        static LicenseData DoReadLicenseData(byte[] licensecrypted, byte[] signature, bool bVerifySignature)
        {
            try
            {
                //Verify license signature
                if (bVerifySignature)
                {
                    // The signature covers the still-encrypted payload, so it is checked before
                    // decryption. A mismatch returns null without logging.
                    if (!VerifySignature(licensecrypted, signature))
                        return null;
                }

                //Decrypt license data
                byte[] licensedata = Decrypt(licensecrypted, GetKey(), GetIV());

                if (licensedata == null)
                    return null;

                //Deserialize License
                using (MemoryStream memoryStream = new MemoryStream(licensedata))
                {
                    XmlSerializer mySerializer = new XmlSerializer(typeof(LicenseData));
                    LicenseData ld = (LicenseData)mySerializer.Deserialize(memoryStream);
                    // ConvertLicenseToLocalTime changes ld in place, so the returned object
                    // already holds local times.
                    ConvertLicenseToLocalTime(ld);
                    return ld;
                }
            }
            catch (Exception ex)
            {
                // Bad keys, a bad DSA key document, decryption errors and malformed XML all end
                // here and yield null.
                log.ErrorFormat("There was an error reading the license: {0}", ex.Message);
                log.DebugFormat("Stack trace: {0}{1}", Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Decrypt sets the Triple DES key size from this array's length. The UTF-8 byte count of
        /// CRIPT_KEY must therefore be a size Triple DES accepts, 16 or 24 bytes.
        /// </summary>
        public static byte[] GetKey()
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            return encoding.GetBytes(CRIPT_KEY);
        }

        /// <summary>
        /// The IV must match the 8-byte Triple DES block, or assigning symAlg.IV throws.
        /// </summary>
        public static byte[] GetIV()
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            return encoding.GetBytes(CRIPT_IV);
        }

        static bool VerifySignature(byte[] data, byte[] signature)
        {
            byte[] hash = SignatureHash(data);
            return CheckSignature(hash, signature, PUBLIC_SIGN_KEY);
        }
          

        static byte[] SignatureHash(byte[] data)
        {
            // MD5 yields 16 bytes. They are copied into a 20-byte buffer whose last 4 bytes stay
            // zero, matching the length of a SHA1 hash, the algorithm named when verifying.
            MD5 md5 = new MD5CryptoServiceProvider();
            data = md5.ComputeHash(data);

            byte[] hashSigned = new byte[20];
            data.CopyTo(hashSigned, 0);

            return hashSigned;
        }

        static bool CheckSignature(byte[] content, byte[] signature, string key)
        {
            // The key is imported and exported again as public parameters only (false) before
            // being handed to the verifier.
            DSACryptoServiceProvider DSA = new DSACryptoServiceProvider();
            DSA.ImportParameters(GetDsaParametersFromKey(key));
            // The "SHA1" name only tells the deformatter what hash length to expect. The value
            // checked is the padded MD5 hash from SignatureHash.
            return DSAVerifyHash(content, signature, DSA.ExportParameters(false), "SHA1");
        }

        static DSAParameters GetDsaParametersFromKey(string key)
        {
            XmlDocument keyDocument = new XmlDocument();
            keyDocument.LoadXml(key);

            // Only a root element named DSAKeyValue is accepted, and any unknown child element
            // also throws. Both exceptions reach the catch in DoReadLicenseData and yield null.
            if (!keyDocument.DocumentElement.Name.Equals("DSAKeyValue"))
                throw new System.Exception("Invalid DSA Key");
            else
            {
                DSAParameters dsaKeyInfo = new DSAParameters();

                foreach (XmlNode node in keyDocument.DocumentElement.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "PgenCounter": //Pgen is Java, Counter is .NET
                        case "Counter":
                            // The counter arrives as base64 bytes and is read as a big-endian
                            // integer.
                            dsaKeyInfo.Counter = ConvertByteArrayToInt(
                                System.Convert.FromBase64String(node.InnerText));
                            break;

                        case "G":
                            dsaKeyInfo.G = System.Convert.FromBase64String(node.InnerText);
                            break;

                        case "J":
                            dsaKeyInfo.J = System.Convert.FromBase64String(node.InnerText);
                            break;

                        case "P":
                            dsaKeyInfo.P = System.Convert.FromBase64String(node.InnerText);
                            break;

                        case "Q":
                            dsaKeyInfo.Q = System.Convert.FromBase64String(node.InnerText);
                            break;

                        case "Seed":
                            dsaKeyInfo.Seed = System.Convert.FromBase64String(node.InnerText);
                            break;

                        case "X":
                            dsaKeyInfo.X = System.Convert.FromBase64String(node.InnerText);
                            break;

                        case "Y":
                            dsaKeyInfo.Y = System.Convert.FromBase64String(node.InnerText);
                            break;

                        default:
                            throw new System.Exception("Invalid DSA Key");
                    }
                }

                return dsaKeyInfo;
            }
        }

        /// <summary>
        /// Reads the bytes as a big-endian unsigned number: {0x01, 0x02} gives 1*256 + 2 = 258. An
        /// empty array gives 0. More than four bytes wrap silently in the default unchecked
        /// context.
        /// </summary>
        static int ConvertByteArrayToInt(byte[] input)
        {
            int result = 0;

            for (int i = 0; i < input.Length; i++)
            {
                result *= 256;
                result += input[i];
            }

            return result;
        }

        static byte[] Decrypt(byte[] data, byte[] key, byte[] iv)
        {
            using (MemoryStream decryptedStream = new MemoryStream())
            {
                // Mode and padding keep the library defaults, CBC and PKCS7, so the payload must
                // have been encrypted the same way. The key size is set before the key, so a
                // 24-byte key selects 192-bit Triple DES.
                SymmetricAlgorithm symAlg = System.Security.Cryptography.TripleDES.Create();
                symAlg.KeySize = key.Length * 8;
                symAlg.Key = key;
                symAlg.IV = iv;

                ICryptoTransform decryptor = symAlg.CreateDecryptor();

                // Disposing the CryptoStream flushes the final block and strips padding, so
                // ToArray must run after this using block. MemoryStream.ToArray still works on the
                // closed stream.
                using (CryptoStream cs = new CryptoStream(decryptedStream, decryptor, CryptoStreamMode.Write))
                    cs.Write(data, 0, data.Length);

                byte[] data2 = decryptedStream.ToArray();
                return data2;
            }
        }

        static bool DSAVerifyHash(byte[] HashValue, byte[] SignedHashValue, DSAParameters DSAKeyInfo, string HashAlg)
        {
            try
            {
                DSACryptoServiceProvider DSA = new DSACryptoServiceProvider();
                DSA.ImportParameters(DSAKeyInfo);
                DSASignatureDeformatter DSADeformatter = new DSASignatureDeformatter(DSA);
                DSADeformatter.SetHashAlgorithm(HashAlg);

                // Verify the hash and return the result
                return DSADeformatter.VerifySignature(HashValue, SignedHashValue);
            } 
            catch (CryptographicException)
            {
                // Key does not meet specified criteria
                return false;
            }
        }

        /// <summary>
        /// Both dates are converted in place, while other fields keep the deserialized values.
        /// </summary>
        static void ConvertLicenseToLocalTime(LicenseData licenseData)
        {
            licenseData.GenerationDate = ConvertDateToLocalTime(licenseData.GenerationDate);
            licenseData.ExpirationDate = ConvertDateToLocalTime(licenseData.ExpirationDate);
        }

        static DateTime ConvertDateToLocalTime(DateTime date)
        {
            // MinValue and MaxValue keep their exact value, so they still compare equal to those
            // constants after loading.
            if (date == DateTime.MinValue || date == DateTime.MaxValue)
                return date;

            // ToLocalTime treats a value whose Kind is Unspecified as UTC.
            return date.ToLocalTime();
        }

        public static string LICENSE_FILE = "plasticd.lic";
        /// <summary>
        /// Length of the signature prefix; both read paths split the buffer at this offset.
        /// </summary>
        static int SIGNATURE_LEN = 40;

        static string CRIPT_KEY = "LICENSE-KEY-PLACEHOLDER!";
        static string CRIPT_IV = "IV-PLHDR";

        /// <summary>
        /// Public DSA key in the XML form GetDsaParametersFromKey parses; VerifySignature uses it
        /// for every signed license.
        /// </summary>
        static string PUBLIC_SIGN_KEY = "<DSAKeyValue><P>nbIYMB1HO2KjcSwFp96gvtlUt6VnR/ecdEB53CyQGKL7FQJgAV27fEucv0iQQpST1WmzOAyU9rb89Ni3qHsxW/cc8bgJiqeskbvI1Bxxzi3rBnfW9+Zvn0pKDsCQK7pm5zPkjTGvEd1YXNgOYufk/l2UPuJOcdneTNxrPsuWDEU=</P><Q>7+N1AhnH1evS8exdhUIwICq6Hu8=</Q><G>JtOIK/kPDttUiNRYF02Iu4CGQQYQ4/poi3nkPoIuFKHJl6Si+xEMphlZCfno3Ie0Rfxbh+ePeaO/p4mZVe+dugBTM/DyyGPNYi+ViWqC3c7jyjVpC7NkYlM6hnX5WWZZckjCjfGsaNC4ZUwY8e0xq9VZwLDGkfGIakU61MBCAhw=</G><Y>Zk9DNl+NihR/VfH6Rscl0dngbcje24BrzbBjDDJwtJQWe4npobBpTMT4tbjYaGuOKDGV0sWRR2PqOcMDzozxZddt8XK/6dtUP2HvQgLISXKmAAoxqt9LdpmBK8tE2eigOmFO49xrbquD+4mKLCiGkmf0tgaLU7pqVV/g5RKEsgo=</Y><J>qElyw2B37UGgrGh2JjWy1zxuomS73iR3JHeCeJmJrYX2qEDDx1TqwQk0hpokEJfu6HfeUaTe7yGbVT8y2iuVVnyLBmwy1Mh/q3oUoP3czXbkp2ZCx6Qyatv5JLTSkSsS10cN7gOFSysP6ff8</J><Seed>iS53So+twisgy/tCZEvaRpGVzQE=</Seed><PgenCounter>Ahg=</PgenCounter></DSAKeyValue>";

        static readonly ILog log = LogManager.GetLogger(typeof(LicenseReader));
    }
}
