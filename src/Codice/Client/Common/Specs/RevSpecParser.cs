/*
 * Splits a 'rev:' revision spec into its parts with one anchored regular expression built from the
 * constants below, and returns them through ref strings. The body is a plain path, a 'serverpath:'
 * path, 'revid:N' or 'itemid:N'. A '#cs:', '#sh:', '#lb:' or '#br:' qualifier, optionally followed
 * by '@repspec', may follow a plain path and must follow itemid and serverpath bodies. A revid
 * body takes only an optional '@repspec'.
 */
using System.Text.RegularExpressions;

namespace Codice.Client.Common.Specs
{
    public static class RevSpecParser
    {
        private const string REV_BODY_GROUP_NAME = "revbody";
        /// <summary>
        /// Consumes one character at a time as long as no '#br:', '#lb:', '#cs:' or '#sh:' starts
        /// there, so a path ends just before its qualifier. An '@' stays part of the path.
        /// </summary>
        private const string REV_PATH_VALID_CHAR_SEQUENCE = "((?!#br:)(?!#lb:)(?!#cs:)(?!#sh:).)+";
        private const string REV_PATH_REGEX =
            "(?!revid:)" +
            "(?!itemid:)" +
            REV_PATH_VALID_CHAR_SEQUENCE;

        private const string REV_BODY_PATH_REGEX =
            "(?<revbody>" + REV_PATH_REGEX + ")";

        private const string REV_BODY_SERVER_PATH_REGEX =
            "(?<revbody>serverpath:" + REV_PATH_REGEX + ")";

        private const string REV_BRANCH_GROUP_NAME = "brname";
        /// <summary>
        /// A trailing '#LAST' is accepted but not captured: '#br:/main#LAST' yields brName '/main'.
        /// </summary>
        private const string REV_BRANCH_REGEX =
            "(br:(?<brname>[^@#]+)(#LAST)?)";

        private const string REV_LABEL_GROUP_NAME = "lbname";
        private const string REV_LABEL_REGEX =
            "(lb:(?<lbname>[^@#]+))";

        private const string REV_CSET_GROUP_NAME = "csnumber";
        private const string REV_CSET_REGEX =
            "(cs:(?<csnumber>[0-9]+))";

        private const string REV_SHELVE_GROUP_NAME = "shnumber";
        private const string REV_SHELVE_REGEX =
            "(sh:(?<shnumber>[0-9]+))";

        private const string REV_REPSPEC_GROUP_NAME = "repspec";
        /// <summary>
        /// Greedy to the end of the input, so for '#lb:v1@rep@srv' lbName is 'v1' and repspec is
        /// 'rep@srv'.
        /// </summary>
        private const string REV_REPSPEC_REGEX =
            "(@(?<repspec>.+))";

        private const string REV_ADDITIONAL_INFO_REGEX =
            "(" + 
            "\\#" +
            "(" +
            REV_CSET_REGEX + "|" +
            REV_SHELVE_REGEX + "|" +
            REV_LABEL_REGEX + "|" +
            REV_BRANCH_REGEX +
            ")" +
            REV_REPSPEC_REGEX + "?" +
            ")";

        private const string REV_PATH_SPEC_REGEX =
            REV_BODY_PATH_REGEX +
            REV_ADDITIONAL_INFO_REGEX + "?";

        private const string REV_BODY_REVID_SPEC_REGEX =
            "(?<revbody>revid:[0-9]+)";

        private const string REV_REVID_SPEC_REGEX =
            REV_BODY_REVID_SPEC_REGEX +
            REV_REPSPEC_REGEX + "?";

        private const string REV_BODY_ITEMID_SPEC_REGEX =
            "(?<revbody>itemid:[0-9]+)";

        private const string REV_ITEMID_SPEC_REGEX =
            REV_BODY_ITEMID_SPEC_REGEX +
            REV_ADDITIONAL_INFO_REGEX;

        private const string REV_SERVER_PATH_SPEC_REGEX =
            REV_BODY_SERVER_PATH_REGEX +
            REV_ADDITIONAL_INFO_REGEX;

        private const string REV_REGEX =
            "^rev:(" +
            REV_PATH_SPEC_REGEX + "|" +
            REV_REVID_SPEC_REGEX + "|" +
            REV_ITEMID_SPEC_REGEX + "|" +
            REV_SERVER_PATH_SPEC_REGEX +
            ")$";

        public static bool TryParse(
            string intspec,
            ref string body,
            ref string brName,
            ref string lbName,
            ref string csNumber,
            ref string repspec)
        {
            Regex regex = new Regex(REV_REGEX);

            Match match = regex.Match(intspec);

            if (!match.Success)
                return false;

            // Groups that took no part in the match give empty strings, never null.
            body = match.Groups[REV_BODY_GROUP_NAME].ToString();
            brName = match.Groups[REV_BRANCH_GROUP_NAME].ToString();
            lbName = match.Groups[REV_LABEL_GROUP_NAME].ToString();
            csNumber = match.Groups[REV_CSET_GROUP_NAME].ToString();

            string shNumber = match.Groups[REV_SHELVE_GROUP_NAME].ToString();

            // A shelve comes back through csNumber negated, so '#sh:5' yields csNumber '-5'.
            if (!string.IsNullOrEmpty(shNumber))
                csNumber = "-" + shNumber;

            repspec = match.Groups[REV_REPSPEC_GROUP_NAME].ToString();
            return true;
        }
    }
}
