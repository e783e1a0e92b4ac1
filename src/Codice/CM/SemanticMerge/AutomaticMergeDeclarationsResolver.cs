using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Tries a three-way text merge of the declarations in each unresolved modified/modified
    /// conflict; the conflicts it merges are resolved as automatic merges.
    /// </summary>
    internal class AutomaticMergeDeclarationsResolver
    {
        internal List<Conflict> SolvedConflicts { get; private set; }

        /// <summary>
        /// With a formatter, format changes may be ignored, so indentation differences between
        /// the sides do not stop the text merge.
        /// </summary>
        internal AutomaticMergeDeclarationsResolver(
            int tabSpaces,
            IFormatter formatter,
            IAutomatic3WayMergeExecutor automatic3WayMergeExecutor)
        {
            mbIgnoreFormatChanges = formatter != null;
            mExecutor = automatic3WayMergeExecutor;
            SolvedConflicts = new List<Conflict>();
        }

        internal void MergeDeclarations(
            SemanticMergeResult result, TreeNode srcTree, TreeNode dstTree)
        {
            ConflictsResolver resolver = new ConflictsResolver();

            foreach (Conflict conflict in result.ModifiedModified)
            {
                if (conflict.IsResolved())
                    continue;

                string resultText;
                if (!AutomaticConflict3WayMergeExecutor.TryGetResultText(
                        conflict, mbIgnoreFormatChanges, mExecutor, out resultText))
                    continue;

                resolver.Resolve(conflict, ResolveConflictAction.AutoMerge, resultText);
                SolvedConflicts.Add(conflict);
            }
        }

        readonly bool mbIgnoreFormatChanges;
        readonly IAutomatic3WayMergeExecutor mExecutor;
    }
}
