/*
 * Supplies the user-facing text for each SEIDWorkingMode. GetName gives a short label used in
 * drop-downs and label spans. GetDescription gives a paragraph explaining where each mode gets
 * users and groups and how clients are checked. Both methods cover the same five modes and return
 * null for any other value, so callers that format or display the result must cope with null.
 */
using Codice.CM.Common;

namespace WebAdmin.Configuration.Helpers
{
    public static class SEIDWorkingModeDescription
    {
        /// <summary>
        /// The two name-based descriptions say those modes are good for testing, which matches
        /// IsSecure in SEIDHelpers treating them as not secure. Keep the texts and that check in
        /// step when a mode changes.
        /// </summary>
        public static string GetDescription(SEIDWorkingMode mode)
        {
            switch (mode)
            {
                case SEIDWorkingMode.NameWorkingMode:
                    return @"Local Name mode gets users and groups from the operating system. Only the name is checked. If the client identifies itself with a user known to the server, it will be considered a valid user. Name mode is good for testing, but normally unsecure unless the underlying network is strongly secured (and users can’t access the network with the user name they want).";

                case SEIDWorkingMode.NameIDWorkingMode:
                    return @"Name + ID mode gets users and groups from the operating system. The name and ID of the user is checked. If the client identifies itself with a user and ID known to the server, it will be considered a valid user. Name + ID mode is good for testing, but normally unsecure unless the underlying network is strongly secured (and users can’t access the network with the user name and id they want).";

                case SEIDWorkingMode.ADWorkingMode:
                    return "For Windows servers only. Active Directory mode retrieves users and groups from the Active Directory configured for the server machine. Clients need to belong to the same AD domain to authenticate.";

                case SEIDWorkingMode.LDAPWorkingMode:
                    return "LDAP mode retrieves users and groups from a designated LDAP server. Clients will have to enter their credentials to authenticate with the server.";

                case SEIDWorkingMode.UPWorkingMode:
                    return "User and password mode uses groups and users defined by the Plastic SCM administrator in the users.conf and groups.conf files. The mode is secure and used by many organizations who need to bypass corporate LDAP/AD directories.";

                // Null, not an empty string, is the result for an unknown mode.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Short labels used as drop-down text by SEIDWorkingModeSelectListItemHelper and inside
        /// the span built by SEIDHelpers.SEIDSpan.
        /// </summary>
        public static string GetName(SEIDWorkingMode mode)
        {
            switch (mode)
            {
                case SEIDWorkingMode.NameWorkingMode:
                    return "Local name";

                case SEIDWorkingMode.NameIDWorkingMode:
                    return "Name + ID";

                case SEIDWorkingMode.ADWorkingMode:
                    return "Active Directory";

                case SEIDWorkingMode.LDAPWorkingMode:
                    return "LDAP";

                case SEIDWorkingMode.UPWorkingMode:
                    return "User and password";

                // As in GetDescription, unknown modes give null; SEIDSpan renders that as an empty
                // label.
                default:
                    return null;
            }
        }
    }
}
