/*
 * Base for selector entries that each build a switch rule from repository info held in repInfo.
 */
using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public abstract class SwitchToSelectorEntry
    {
        public RepositoryInfo repInfo;

        public SwitchToSelectorEntry(RepositoryInfo repInfo)
        {
            // Null repository info is rejected at construction, so repInfo is non-null unless
            // reassigned later.
            if (repInfo == null)
            {
                throw new CmException("SWITCH_SELECTOR_ERROR_INVALID_RULE");
            }

            this.repInfo = repInfo;
        }

        public abstract string GetSwitchRule();

        protected string Quote(string s)
        {
            // Null and empty strings come back unchanged, so an empty pair of quotes is never
            // produced.
            if (s == string.Empty || s == null)
                return s;

            return string.Format("\"{0}\"", s);
        }
    }
}
