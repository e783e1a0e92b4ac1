/*
 * Checks a user name and password against the server's security layer and, on success, returns the
 * resulting SEID data string. The server working mode decides how the password is ciphered before
 * the lookup. UP mode uses a one-way cipher that honours the FIPS setting, and AD and LDAP use the
 * reversible cipher. Any mode other than AD, LDAP or UP is refused at once. Any exception from the
 * lookup is logged and treated as a failed login.
 */
using Codice.Utils;

using SecurityManager;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    internal class AuthenticatePlasticUser : IAuthenticatePlasticUser
    {
        bool IAuthenticatePlasticUser.IsValidUserPassword(
            string user,
            string password,
            out string seid)
        {
            // Set first so that every false return leaves the caller with a null SEID.
            seid = null;

            SEIDWorkingMode workingMode =
                AuthenticatedCall.GetServerWorkingMode();

            // web-admin only supports connection to the server using any mode
            // expect Windows mode (idintity-as-a-process).
            if (workingMode != SEIDWorkingMode.ADWorkingMode
                && workingMode != SEIDWorkingMode.LDAPWorkingMode
                && workingMode != SEIDWorkingMode.UPWorkingMode)
                return false;

            SEID seidObj = null;
            try
            {
                seidObj = SecurityFactory.GetUser().GetSeid(
                    user, GetEncryptedPassword(workingMode, password));
            }
            catch (System.Exception ex)
            {
                mLog.InfoFormat(
                    "Wrong user '{0}' validation. Error: {1}", user, ex.Message);
                return false;
            }

            if (seidObj == null)
                return false;

            seid = seidObj.Data;
            return true;
        }

        static string GetEncryptedPassword(SEIDWorkingMode workingMode, string password)
        {
            // A password that already carries this prefix is passed on with only the prefix
            // stripped, skipping both ciphers; e.g. "|SoC|abc" becomes "abc".
            if (password.StartsWith("|SoC|"))
                return password.Substring("|SoC|".Length);

            if (workingMode == SEIDWorkingMode.UPWorkingMode)
                return GetUPModePassword(password);

            return GetLDAPModePassword(password);
        }

        static string GetUPModePassword(string password)
        {
            return CryptoServices.GetOneWayCipherPassword(
                password, ServerConf.Get().IsFIPSCompliant());
        }

        static string GetLDAPModePassword(string password)
        {
            return CryptoServices.GetCipherPassword(password);
        }

        static readonly ILog mLog = LogManager.GetLogger("webui");
    }
}
