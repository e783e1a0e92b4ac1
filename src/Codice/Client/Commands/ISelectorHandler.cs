/*
 * Declares how a workspace selector is set, read, parsed from text and switched. It also declares
 * how a selector resolves to a target repository, branch and changeset, or to tree content under a
 * cm path. Several queries come in pairs: one takes a WorkspaceInfo and the other an already
 * parsed WorkspaceSelector.
 */
using Codice.CM.Common;
using Codice.CM.Common.Selectors;

namespace Codice.Client.Commands
{
    /// <summary>
    /// Stored as a byte; Recursive (1) is the only named bit besides None.
    /// </summary>
    [System.Flags()]
    public enum SelectorFlags : byte
    {
        None = 0x00,
        Recursive = 0x01,
    }

    public interface ISelectorHandler
    {
        WorkspaceSelector SetSelector(
            WorkspaceInfo wkInfo, string selectorText);

        WorkspaceSelector GetSelector(
            WorkspaceInfo wkInfo, bool bEquivalent);

        WorkspaceSelector GetSelectorFromText(
            string selectorText, bool bEquiv);

        string GetSelectorText(WorkspaceInfo wkInfo);

        string SwitchWorkspaceSelector(
            WorkspaceInfo wkInfo, SwitchToSelectorEntry[] entries);

        long GetTargetChangeset(WorkspaceInfo wkInfo);

        long GetTargetChangeset(WorkspaceSelector selector);

        RepositoryInfo GetTargetRepInfo(WorkspaceInfo wkInfo);

        RepositoryInfo GetTargetRepInfo(WorkspaceSelector selector);

        RepositorySpec GetTargetRepSpec(WorkspaceSelector selector);

        BranchInfo GetTargetBranchInfo(WorkspaceSelector selector);

        TreeContent GetSelectorContent(
            string selectorText,
            string cmPath,
            SelectorFlags flags);

        TreeContent GetWorkspaceSelectorContent(
            WorkspaceInfo wkInfo,
            string cmPath,
            SelectorFlags flags);

        TreeContent GetWorkspaceSelectorCloakedContent(
            WorkspaceInfo wkInfo,
            string cmPath,
            SelectorFlags flags,
            ICloakedRulesLoader cloakedRulesLoader);

        /// <summary>
        /// Takes the same arguments as the previous overload plus an explicit WorkspaceSelector.
        /// </summary>
        TreeContent GetWorkspaceSelectorCloakedContent(
            WorkspaceInfo wkInfo,
            WorkspaceSelector selector,
            string cmPath,
            SelectorFlags flags,
            ICloakedRulesLoader cloakedRulesLoader);

        RevisionInfo WkGetSelectorRevisionInfo(string path);

        Codice.CM.Common.Serialization.RevisionInfoArray
            WkGetSelectorRevisionInfo(string[] paths);

        RepositoryInfo GetSelectorRepository(string repository);

        /// <summary>
        /// Takes both the previous and the new changeset id for one repository.
        /// </summary>
        void UpdateSelectorChangeset(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            long previousChangeset,
            long newChangeset);
    }
}
