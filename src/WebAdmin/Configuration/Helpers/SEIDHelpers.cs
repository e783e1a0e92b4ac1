/*
 * Adds two IHtmlHelper extension methods that render label spans for a SEIDWorkingMode. SEIDSpan
 * shows the mode's short name from SEIDWorkingModeDescription. SEIDSecuritySpan shows a "Secure"
 * or "Good for testing only" badge, chosen by IsSecure.
 */
using Codice.CM.Common;

using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Html;

namespace WebAdmin.Configuration.Helpers
{
    public static class SEIDHelpers
    {
        public static IHtmlContent SEIDSpan(this IHtmlHelper helper, SEIDWorkingMode mode)
        {
            var output = new HtmlContentBuilder();

            // GetName returns null for modes it does not list, and string.Format turns that null
            // into an empty span.
            output.AppendHtml(string.Format("<span class='label label-info'>{0}</span>",
                SEIDWorkingModeDescription.GetName(mode)));

            return output;
        }

        public static IHtmlContent SEIDSecuritySpan(this IHtmlHelper helper, SEIDWorkingMode mode)
        {
            var output = new HtmlContentBuilder();

            output.AppendHtml(IsSecure(mode) ? "<span class='label label-success'>Secure</span>" :
                "<span class='label label-danger'>Good for testing only</span>");

            return output;
        }

        /// <summary>
        /// Only the LDAP, AD and user-and-password modes count as secure. The two name-based modes
        /// return false, and so does any value without a case.
        /// </summary>
        static bool IsSecure(SEIDWorkingMode mode)
        {
            switch (mode)
            {
                case SEIDWorkingMode.NameWorkingMode:
                case SEIDWorkingMode.NameIDWorkingMode:
                    return false;

                case SEIDWorkingMode.LDAPWorkingMode:
                case SEIDWorkingMode.ADWorkingMode:
                case SEIDWorkingMode.UPWorkingMode:
                    return true;
            }

            return false;
        }
    }
}
