/*
 * Parses, holds and writes back LDAP settings as six colon-separated fields. The password is kept
 * twice: decrypted in the password field for callers, and as given for ToString. As a result, a
 * round trip writes back the same ciphered text it read.
 */
using System;

using Codice.Utils;

namespace Codice.CM.SEIDInfo
{
    /// <summary>
    /// The LDAP connection settings kept in the SecurityConfig string as
    /// "typeOfServer:server:port:username:password:domain" (the default "::389:::"). The string
    /// holds the password as it was given (ciphered for the server); the password field holds it
    /// in clear.
    /// </summary>
    public class LdapParameters
    {
        public string typeOfServer;
        public string server;
        public int port;
        public string username;
        public string password;
        public string domain;

        public LdapParameters(
            string typeOfServer, string server, string port,
            string username, string password, string domain)
        {
            this.typeOfServer = typeOfServer;
            this.server = server;
            // A port that is not an int, including an empty one, becomes 389. For example,
            // FromString("::x:::") yields port 389, and ToString then writes "::389:::".
            this.port = ParsePort(port);
            this.username = username;
            this.password = GetClearLdapPassword(password);
            mGivenPassword = password;
            this.domain = domain;
        }

        public static LdapParameters CreateLdapParametersWithClearPassword(
            string username, string password)
        {
            LdapParameters result = new LdapParameters(
                string.Empty, string.Empty, string.Empty, username, null, string.Empty);
            // Passing null above skips decryption. Both fields then take the clear password, so
            // ToString writes it exactly as given.
            result.password = result.mGivenPassword = password;
            return result;
        }

        /// <summary>
        /// Returns null when the string does not hold the six fields.
        /// </summary>
        public static LdapParameters FromString(string securityConfig)
        {
            if (string.IsNullOrEmpty(securityConfig))
                return null;

            // Split makes one field per separator, so "::389:::" gives six fields. A value that
            // holds its own colon gives more than six, and the string is rejected.
            string[] fields = securityConfig.Split(SEPARATOR);

            if (fields.Length != FIELDS)
                return null;

            return new LdapParameters(
                fields[0], fields[1], fields[2], fields[3],
                fields[4], fields[5]);
        }

        public static string GetClearLdapPassword(string encryptedPassword)
        {
            // A null or empty password is returned unchanged without reaching CryptoServices.
            if (string.IsNullOrEmpty(encryptedPassword))
                return encryptedPassword;

            return CryptoServices.GetClearPassword(encryptedPassword);
        }

        public override string ToString()
        {
            return string.Join(SEPARATOR.ToString(),
                typeOfServer, server, port.ToString(), username, mGivenPassword, domain);
        }

        static int ParsePort(string port)
        {
            int result;
            if (int.TryParse(port, out result))
                return result;

            return DEFAULT_PORT;
        }

        string mGivenPassword;

        const char SEPARATOR = ':';
        const int FIELDS = 6;
        const int DEFAULT_PORT = 389;
    }
}
