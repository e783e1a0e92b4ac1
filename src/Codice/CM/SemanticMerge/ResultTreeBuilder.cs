/*
 * Builds and saves the merged result for a single file. BuildResultTree applies the chosen
 * operations to the result tree and moves stray using-style declarations up for C#, Java and VB.
 * It then replaces the result tree with one re-parsed from its own text, so spans match the final
 * text while declarations are related back to the merged nodes. SaveManualEdition does the same
 * re-parse for hand-edited text, and SaveResult writes the current result tree with the stored
 * path and encoding.
 */
using System.Text;
using System.Collections.Generic;

using Codice.Tree;
using Codice.Utils;

namespace Codice.CM.SemanticMerge
{
    public class ResultTreeBuilder
    {
        protected SemanticMergeSource mMergeSource;

        private string mResultFile;

        private readonly Encoding mResultEncoding;
        private readonly TextComparer.Settings mTextSettings;
        private readonly IFormatter mFormatter;

        public ResultTreeBuilder(
            SemanticMergeSource mergeSource,
            string resultFile,
            Encoding resultEncoding,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            mMergeSource = mergeSource;
            mResultFile = resultFile;
            mResultEncoding = resultEncoding;
            mTextSettings = textSettings;
            mFormatter = formatter;
        }

        public void SetResultFile(string resultFile)
        {
            mResultFile = resultFile;
        }

        public void BuildResultTree(
            List<Difference> operationsToApply,
            List<Conflict> modifiedModifiedConflicts,
            Language language)
        {
            // Operations read from the source tree and change the result tree in place; the
            // grouping and re-parse below must come after them so they see the final order.
            ApplyOperationsToApply(
                mMergeSource.SrcTree,
                mMergeSource.ResultTree,
                operationsToApply,
                modifiedModifiedConflicts,
                mTextSettings.TabSpaces);

            if (NeedsUsingDeclarationGrouping(language))
            {
                UsingDeclarationGrouping.EnsureGroupedAbove(
                    mMergeSource.ResultTree.Children);
            }

            // Subclasses override FixTreeLocationSpan; the multi-file builder returns a new root
            // with one re-parsed tree per file.
            mMergeSource.ResultTree = FixTreeLocationSpan(mMergeSource.ResultTree);
        }

        public static void ApplyOperationsToApply(
            TreeNode srcTree,
            TreeNode resultTree,
            List<Difference> operationsToApply,
            List<Conflict> modifiedModifiedConflicts,
            int tabSpaces)
        {
            // An empty list leaves the result tree untouched without creating an applier.
            if (operationsToApply.Count == 0)
                return;

            OperationsApplier operationsApplier = new OperationsApplier(
                srcTree,
                resultTree,
                modifiedModifiedConflicts);

            // Operations are applied one at a time, in list order, all through the same applier.
            foreach (Difference operation in operationsToApply)
            {
                operationsApplier.ApplyOperation(operation, tabSpaces);
            }
        }

        public TreeNode SaveManualEdition(
            string resultText, TreeNode resultTree)
        {
            // The edited text is parsed with the result encoding; MatchDeclarationIds then ties
            // its declarations to the existing result tree, and the old file info is copied onto
            // it.
            TreeNode manualResultTree =
                mMergeSource.GetResultTree(resultText, mResultEncoding);

            MatchDeclarationIds(
                resultTree,
                manualResultTree);

            ((FileDeclaration)manualResultTree.Declaration).FileInfo =
                ((FileDeclaration)resultTree.Declaration).FileInfo;

            return manualResultTree;
        }

        public virtual void SaveResult()
        {
            FileWriter.WriteFile(
                mMergeSource.ResultTree.GetFullText(),
                mResultFile,
                mResultEncoding);
        }

        protected virtual TreeNode FixTreeLocationSpan(TreeNode treeNode)
        {
            TreeNode fixedTree = mMergeSource.GetResultTree(
                treeNode.GetFullText(), mResultEncoding);

            MatchDeclarationIds(treeNode, fixedTree);
            return fixedTree;
        }

        /// <summary>
        /// Called after every re-parse so the new tree's declarations are related to the old
        /// tree's; the diff object itself is discarded afterwards.
        /// </summary>
        protected void MatchDeclarationIds(TreeNode srcTree, TreeNode dstTree)
        {
            DiffTree diffTree = new DiffTree(
                srcTree,
                dstTree,
                mTextSettings,
                mFormatter,
                new ManualMatches(dstTree));

            diffTree.Diff();
        }

        /// <summary>
        /// Only these three languages get using grouping; for any other language the child order is
        /// left as merged.
        /// </summary>
        static bool NeedsUsingDeclarationGrouping(Language language)
        {
            switch (language)
            {
                case Language.CSharp:
                case Language.Java:
                case Language.VB:
                    return true;
                default:
                    return false;
            }
        }
    }
}
