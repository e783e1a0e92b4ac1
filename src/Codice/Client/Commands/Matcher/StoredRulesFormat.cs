/*
 * Holds the markers used in stored rule text: a string and a character form of the workspace
 * variable, and the comment prefix character.
 */
using Codice.Utils;
using Codice.LogWrapper;
using Codice.Client.Common;

namespace Codice.Client.Commands.Matcher
{
    public static class StoredRulesFormat
    {
        public const string OLD_CURRENT_WORKSPACE_VARIABLE = "$workspace";
        public const char CURRENT_WORKSPACE_VARIABLE = '/';
        public const char COMMENT_PREFIX = '#';
    }
}
