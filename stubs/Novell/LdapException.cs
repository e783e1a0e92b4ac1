// Stands in for Novell.Directory.Ldap.LdapException and LdapReferralException (Novell LDAP client
// API, not served by any registry), carrying the LDAP result codes of
// System.DirectoryServices.Protocols errors.
using System;

using Protocols = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap
{
    public class LdapException : Exception
    {
        public const int SIZE_LIMIT_EXCEEDED = 4;
        public const int INVALID_CREDENTIALS = 49;
        public const int CONNECT_ERROR = 91;
        public const int NO_RESULTS_RETURNED = 94;

        public LdapException(string message, int resultCode, string serverMessage)
            : this(message, resultCode, serverMessage, null)
        {
        }

        public LdapException(string message, int resultCode, string serverMessage, Exception rootException)
            : base(message, rootException)
        {
            ResultCode = resultCode;
            LdapErrorMessage = serverMessage ?? string.Empty;
        }

        public int ResultCode { get; }

        /// <summary>
        /// The diagnostic text the server sent with the result, empty if none.
        /// </summary>
        public string LdapErrorMessage { get; }

        internal static LdapException From(Exception e)
        {
            LdapException ldapEx = e as LdapException;
            if (ldapEx != null)
                return ldapEx;

            Protocols.DirectoryOperationException opEx = e as Protocols.DirectoryOperationException;
            if (opEx != null && opEx.Response != null)
            {
                return new LdapException(opEx.Message, (int)opEx.Response.ResultCode,
                    opEx.Response.ErrorMessage, e);
            }

            Protocols.LdapException protocolEx = e as Protocols.LdapException;
            if (protocolEx != null)
            {
                return new LdapException(protocolEx.Message, protocolEx.ErrorCode,
                    protocolEx.ServerErrorMessage, e);
            }

            return new LdapException(e.Message, CONNECT_ERROR, null, e);
        }
    }

    /// <summary>
    /// A search hit a referral to another server, which is not followed.
    /// </summary>
    public class LdapReferralException : LdapException
    {
        public LdapReferralException(string message)
            : base(message, REFERRAL, null)
        {
        }

        const int REFERRAL = 10;
    }
}
