/*
 * Authenticates a git client's user name and password against the security handler and returns the
 * resulting SEID. Only AD, LDAP and user/password working modes are accepted. The password is
 * ciphered one way in user/password mode and with GetCipherPassword otherwise, then GetSEID runs
 * inside a fresh call context that the finally block cleans.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using Codice.Utils;


namespace Codice.GitRepo
{
    static class ValidateUser
    {
        internal class User
        {
            internal readonly string UserName;
            internal readonly string Password;

            internal User(string username, string password)
            {
                UserName = username;
                Password = password;
            }
        }

        internal static CM.Common.SEID Validate(
            User user, SEIDWorkingMode workingMode, ISecurityHandler securityHandler)
        {
            // Any other working mode throws before the password is used.
            if (workingMode != SEIDWorkingMode.ADWorkingMode &&
                workingMode != SEIDWorkingMode.LDAPWorkingMode &&
                workingMode != SEIDWorkingMode.UPWorkingMode)
                    throw new Exception("git client call cannot be authenticated " +
                        "since the server authentication is not based on user/password.");

            string encryptedPassword = GetEncryptedPassword(workingMode, user.Password);

            // This empty context exists only for the GetSEID call and is cleaned even when
            // authentication throws.
            CmCallContext.Current.SetNewEmptyCallContext(string.Empty);
            try
            {
                return securityHandler.GetSEID(user.UserName, encryptedPassword);
            }
            finally
            {
                CmCallContext.Current.Clean();
            }
        }

        static string GetEncryptedPassword(SEIDWorkingMode workingMode, string password)
        {
            if (workingMode == SEIDWorkingMode.UPWorkingMode)
                return GetUPModePassword(password);

            // AD working mode also lands here, since only user/password mode takes the one-way
            // branch.
            return GetLDAPModePassword(password);
        }

        static string GetUPModePassword(string password)
        {
            return CryptoServices.GetOneWayCipherPassword(password, false);
        }

        static string GetLDAPModePassword(string password)
        {
            return CryptoServices.GetCipherPassword(password);
        }
    }
}
