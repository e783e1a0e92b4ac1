/*
 * Loads cloaked rule lists at global, client and workspace level, and reports whether the
 * workspace rules were changed locally.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.Commands
{
    /// <summary>
    /// Only the global rules need a RepositorySpec; the client and workspace rules take no
    /// argument.
    /// </summary>
    public interface ICloakedRulesLoader
    {
        List<string> GetGlobalRules(RepositorySpec repSpec);

        List<string> GetClientRules();

        List<string> GetWorkspaceRules();

        bool AreWorkspaceRulesLocallyChanged();
    }
}
