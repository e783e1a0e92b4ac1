/*
 * Keeps the admin password in a file as the text prefix followed by the cipher text from
 * CryptoServices. StorePassword ciphers the password and overwrites the file, and GetPassword
 * reads it back and deciphers it. Read and write errors are logged and then rethrown. A missing
 * file, or one not starting with the prefix, yields null.
 */
using System;
using System.IO;

using Codice.LogWrapper;

using Codice.Utils;

namespace AdminConsolePwd
{
    static class AdminPassStorage
    {
        internal static string GetPassword(string filePath)
        {
            string encryptedPassword = ReadPassword(filePath);

            // A null from ReadPassword is passed straight back, so nothing is deciphered when
            // there is no stored value.
            if (encryptedPassword == null)
                return null;

            return CryptoServices.GetClearPassword(encryptedPassword);
        }

        internal static void StorePassword(string password, string filePath)
        {
            string encryptedPassword = CryptoServices.GetCipherPassword(password);

            WritePassword(encryptedPassword, filePath);
        }

        static string ReadPassword(string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            try
            {
                string data;
                using (StreamReader sr = File.OpenText(filePath))
                {
                    data = sr.ReadToEnd();
                }

                // Only data starting with the prefix counts, and everything after it, including
                // any trailing newline, is taken as the cipher text.
                if (data.StartsWith(ADMIN_PASS_KEY))
                    return data.Substring(ADMIN_PASS_KEY.Length);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to read the password: {0}",
                    ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    System.Environment.NewLine, ex.StackTrace);

                throw;
            }

            return null;
        }

        static void WritePassword(string encryptedPassword, string filePath)
        {
            // create file that stores the admin password
            try
            {
                // File.CreateText truncates an existing file, so the file ends up holding only the
                // prefix and the new cipher text.
                using (StreamWriter sw = File.CreateText(filePath))
                {
                    sw.Write(ADMIN_PASS_KEY + encryptedPassword);
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to write the password: {0}",
                    ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    System.Environment.NewLine, ex.StackTrace);

                throw;
            }
        }

        static string ADMIN_PASS_KEY = "adminpass:";

        static readonly ILog mLog = LogManager.GetLogger("AdminPassStorage");
    }
}
