/*
 * Reads a repository's lock rule and adds new rule text, keyed by organization and repository
 * name.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.Lock
{
    public interface ILockRuleStorage
    {
        LockRule GetRepositoryRule(string organization, string repName);
        void AddRule(string organization, string repName, string newRule);
    }
}
