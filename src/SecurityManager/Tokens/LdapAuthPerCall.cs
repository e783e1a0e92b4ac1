/*
 * Issues LDAP tokens at login and checks, on each incoming call, that the caller's SEID carries a
 * valid one. Init must run first. It builds a V1 and a V3 token helper from the same Base64
 * private key, or clears both when the key is empty. While the V1 helper is null, Run returns
 * without checking anything. CreateToken picks the V3 format, which has an expiry and a renew
 * password, or the plain V1 signature, depending on the calling client's version. Run lets the
 * local import user through, sends V3-looking passwords to expiry and signature checks, falls back
 * to V1 signature checks, and throws otherwise.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;
using static Codice.CM.Server.SystemRunner;
using Codice.LogWrapper;

using SecurityManager.Users;

namespace SecurityManager.Tokens
{
    /// <summary>
    /// Provides methods to sign and validate ldap tokens.
    /// </summary>
    public class LdapAuthPerCall : ILdapAuthPerCallControl
    {
        /// <summary>
        /// Returns false for an empty key and for any exception thrown while building the helpers,
        /// such as a key that is not valid Base64. Callers read the result to know whether token
        /// checks are active.
        /// </summary>
        bool ILdapAuthPerCallControl.Init(string tokenPrivateKey, TimeSpan tokenExpiration)
        {
            try
            {
                if (string.IsNullOrEmpty(tokenPrivateKey))
                {
                    // Clearing both helpers turns Run into a no-op and makes Initialized return
                    // false.
                    mLdapTokensV1 = null;
                    mLdapTokensV3 = null;
                    return false;
                }
                mLdapTokensV1 = new LdapTokensV1(tokenPrivateKey);
                mLog.DebugFormat("Ldap token expiration: {0}", tokenExpiration);
                mLdapTokensV3 = new LdapTokensV3(tokenPrivateKey, tokenExpiration);
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("LdapAuthPerCall: unable to initialize. {0}", ex.Message);
                return false;
            }
        }

        public SEID CreateToken(string user, string password)
        {
            // Old clients don't have progressive session management
            short client6Version = CmCallContext.Current.GetFullVersion();
            // Clients at full version 4272 or above get a V3 token with an expiry and a renew
            // part. Older clients get a V1 token, which signs only the user name and has no
            // expiry.
            if (client6Version >= 4272)
            {
                // Both helpers exist only after Init succeeded with a non-empty key.
                return mLdapTokensV3.Create(user, password, DateTimeOffset.UtcNow);
            }
            return mLdapTokensV1.CreateToken(user);
        }

        /// <summary>
        /// It makes sure the token stored in SEID.Password is valid for the user specified in SEID.Data
        /// </summary>
        public void Run()
        {
            // With no key configured, per-call token validation is switched off entirely.
            if (mLdapTokensV1 == null)
                return;

            SEID seid = CmCallContext.Current.GetUser();
            if (seid == null || string.IsNullOrEmpty(seid.Data))
            {
                mLog.WarnFormat("LdapAuthPerCall: empty user received");
                throw new CmUserUnknownException("");
            }

            // The configured import user connecting from loopback skips the token check. From any
            // other address UserIsLocalImporter throws instead of returning.
            if (UserInfoLoader.UserIsLocalImporter(seid))
                return;

            if (string.IsNullOrEmpty(seid.Password))
            {
                mLog.WarnFormat("LdapAuthPerCall: user without valid token received");
                throw new CmUserUnknownException(
                    GetUpgradedSecurityWarningMessage(seid.Data));
            }

            // Passwords recognised as V3 are never retried as V1. A V3 token that fails for a
            // reason other than expiry is logged and then ends in the invalid-password exception
            // below.
            if (mLdapTokensV3.IsToken(seid.Password))
            {
                LdapTokensV3.ValidationResult result = mLdapTokensV3.Validate(seid, DateTimeOffset.UtcNow);
                if (result == LdapTokensV3.ValidationResult.Ok)
                    return;
                // Expiry gets its own exception so the client can tell it apart from a bad
                // password. Wrong version and bad signature are only logged.
                if (result == LdapTokensV3.ValidationResult.Expired)
                    throw new CmTokenExpiredException(seid.Data);
                mLog.WarnFormat("LdapTokenV3 validation for {0} returned: {1}", seid.Data, result);
            }
            else if (mLdapTokensV1.IsValid(seid))
            {
                return;
            }

            throw new CmInvalidPasswordException(seid.Data);
        }

        /// <summary>
        /// True only after Init succeeded with a non-empty key.
        /// </summary>
        internal bool Initialized()
        {
            return mLdapTokensV1 != null && mLdapTokensV3 != null;
        }

        internal bool IsTokenPassword(string password)
        {
            if (mLdapTokensV3 == null)
                return false;

            return mLdapTokensV3.IsToken(password);
        }

        /// <summary>
        /// The renew token is whatever follows the renew marker in the password. This needs the V3
        /// helper created by Init.
        /// </summary>
        internal bool TryGetVersion3RenewToken(string password, out string renewToken)
        {
            return mLdapTokensV3.TryGetVersion3RenewToken(password, out renewToken);
        }

        /// <summary>
        /// Builds the text shown to a user who sent no token. It is the user name followed by a
        /// cloud-specific or an LDAP-specific instruction, chosen by server configuration.
        /// </summary>
        static string GetUpgradedSecurityWarningMessage(string user)
        {
            string serverMessage =user;

            if (ServerConf.Get().IsCloud1())
            {
                serverMessage += ". We just upgraded Cloud security. " +
                    "Now you need a valid cloud-accounts.example user." +
                    " If you already have one, just enter" +
                    " the credentials." +
                    " If the problem persists, restart your Plastic client." +
                    " Sorry for the inconveniences";

                return serverMessage;
            }

            serverMessage +=
                ". We just upgraded LDAP security. " +
                "Just enter your credentials again or restart the client";

            return serverMessage;
        }

        LdapTokensV1 mLdapTokensV1;
        LdapTokensV3 mLdapTokensV3;

        static readonly ILog mLog = LogManager.GetLogger("Security");
    }
}
