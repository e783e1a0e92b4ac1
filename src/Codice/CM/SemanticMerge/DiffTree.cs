/*
 * Computes the semantic differences between a source and a destination declaration tree and keeps
 * them in a DiffResult. Diff chooses a strategy. If the root ids match, nodes are paired by id.
 * Otherwise the source root id is copied onto the destination and nodes are paired by text through
 * a chain of searchers. Either path then searches for moves out of scope and saves the cache into
 * the result; the text path also runs a same-name best-match pass. Manual match and unmatch record
 * the choice in ManualMatches, clear the results and rerun the text path. After every run, the
 * root itself is added as modified when TreeNodeComparer reports it changed.
 */
using Codice.Tree;
using static Codice.CM.SemanticMerge.TextComparer;

namespace Codice.CM.SemanticMerge
{
    public class DiffTree
    {
        Codice.Tree.TreeNode mSrcTree;
        Codice.Tree.TreeNode mDstTree;
        TextComparer.Settings mTextSettings;
        IFormatter mFormatter;

        DiffResult mDifferences = new DiffResult();
        /// <summary>
        /// Filled during each run and saved into mDifferences at its end; CleanDifferences empties
        /// both.
        /// </summary>
        DifferenceNodesCache mDifferencesCache = new DifferenceNodesCache();
        
        /// <summary>
        /// Passed to every text diff and searcher created here, so manual choices persist across
        /// reruns.
        /// </summary>
        ManualMatches mManualMatches;
        
        public Codice.Tree.TreeNode DstTree { get { return mDstTree; } }
        public Codice.Tree.TreeNode SrcTree { get { return mSrcTree; } }
        public DiffResult Differences { get { return mDifferences; } }
        public ManualMatches ManualMatches { get { return mManualMatches; } }

        /// <summary>
        /// Starts with an empty ManualMatches bound to the destination tree.
        /// </summary>
        public DiffTree(
            TreeNode srcTree,
            TreeNode dstTree,
            Settings textSettings,
            IFormatter formatter)
            : this(srcTree, dstTree, textSettings, formatter, new ManualMatches(dstTree))
        {
        }

        public DiffTree(
            TreeNode srcTree,
            TreeNode dstTree,
            Settings textSettings,
            IFormatter formatter,
            ManualMatches manualMatches)
        {
            mSrcTree = srcTree;
            mDstTree = dstTree;
            mTextSettings = textSettings;
            mFormatter = formatter;
            mManualMatches = manualMatches;
        }

        public void Diff()
        {
            RunDiff();

            // Runs after the node diff, so the root entry lands in the same result.
            AddFileDeclarationModified();
        }

        public void ManualMatch(Declaration srcDeclaration, Declaration dstDeclaration, long dstParentNodeId)
        {
            mManualMatches.AddManualMatchedNode(
                srcDeclaration, dstDeclaration, dstParentNodeId);

            // Clears old results first so the rerun does not add to stale differences.
            CleanDifferences();
            
            // Calls the text path directly rather than RunDiff. After the first Diff the root ids
            // are equal, so RunDiff would pick the id path, whose IdDiffNode takes no
            // ManualMatches.
            RunDiffTextComparation();

            AddFileDeclarationModified();
        }

        public void ManualUnmatch(Declaration srcDeclaration, Declaration dstDeclaration, long dstParentNodeId)
        {
            mManualMatches.AddManualUnmatchedNode(
                srcDeclaration, dstDeclaration, dstParentNodeId);
            
            CleanDifferences();
            
            RunDiffTextComparation();

            AddFileDeclarationModified();
        }

        void RunDiff()
        {
            // Equal root ids select pairing children by id.
            if (mDstTree.Declaration.Id == mSrcTree.Declaration.Id)
            {
                RunDiffIdComparation();
                return;
            }

            // Once copied, the roots share an id, so a later RunDiff on these trees would take the
            // id path.
            mDstTree.Declaration.Id = mSrcTree.Declaration.Id;

            RunDiffTextComparation();
        }

        void RunDiffIdComparation()
        {
            SemanticTimer.Get().StartTimer(SemanticTimer.Type.DiffTree_IdDiffNodes);
            IdDiffNode idDiffNode = new IdDiffNode();
            idDiffNode.Diff(mSrcTree, mDstTree, mTextSettings,
                mFormatter, mDifferencesCache);
            SemanticTimer.Get().StopTimer(SemanticTimer.Type.DiffTree_IdDiffNodes);

            // Runs only after the node diff has filled mDifferencesCache, and receives the diff
            // node just run.
            FindMovesOutOfScope(idDiffNode);

            mDifferencesCache.Save(mDifferences);
        }

        void RunDiffTextComparation()
        {
            // One measurer per run is shared by the text diff and the same-name search, so bodies
            // it caches by id are built once for both.
            DeclarationModificationMeasurer declarationModificationMeasurer =
                GetDeclarationModificationMeasurer();

            SemanticTimer.Get().StartTimer(SemanticTimer.Type.DiffTree_TextDiffNodes);
            TextDiffNode textDiffNode =
                new TextDiffNode(mManualMatches, declarationModificationMeasurer);
            textDiffNode.Diff(mSrcTree, mDstTree, mTextSettings,
                mFormatter, mDifferencesCache);
            SemanticTimer.Get().StopTimer(SemanticTimer.Type.DiffTree_TextDiffNodes);

            FindMovesOutOfScope(textDiffNode);

            // Only the text path runs this pass, after moves out of scope have been found.
            FindBestSameNameNodes(declarationModificationMeasurer);

            mDifferencesCache.Save(mDifferences);
        }

        void FindMovesOutOfScope(DiffNode diffNode)
        {
            SemanticTimer.Get().StartTimer(SemanticTimer.Type.DiffTree_FindMovesOutOfScope);
            MoveOutOfScopeSearcher moveOutOfScopeSearcher =
                new MoveOutOfScopeSearcher(
                    diffNode,
                    mDifferencesCache,
                    mManualMatches);
            moveOutOfScopeSearcher.FindMovesOutOfScope(
                mTextSettings,
                mFormatter);
            SemanticTimer.Get().StopTimer(SemanticTimer.Type.DiffTree_FindMovesOutOfScope);
        }

        void FindBestSameNameNodes(DeclarationModificationMeasurer declarationModificationMeasurer)
        {
            SemanticTimer.Get().StartTimer(SemanticTimer.Type.DiffTree_FindBestSameNameNodes);
            BestSameNameSearcher bestSameNameSearcher =
                new BestSameNameSearcher(
                    mManualMatches,
                    mDifferencesCache,
                    declarationModificationMeasurer);

            bestSameNameSearcher.FindBestSameName(
                mTextSettings,
                mFormatter);
            SemanticTimer.Get().StopTimer(SemanticTimer.Type.DiffTree_FindBestSameNameNodes);
        }

        void AddFileDeclarationModified()
        {
            // The root is reported only when TreeNodeComparer.Modifies is true. It is added under
            // the destination root's id with the source root as base.
            if (!TreeNodeComparer.Modifies(mSrcTree, mDstTree,
                    mTextSettings,
                    mFormatter))
                return;

            mDifferences.AddModified(mDstTree.Declaration,
                mDstTree.Declaration.Id, 0, mSrcTree.Declaration);
        }

        DeclarationModificationMeasurer GetDeclarationModificationMeasurer()
        {
            // A root that is not a FileDeclaration always gets the text measurer.
            FileDeclaration fileDeclaration = mSrcTree.Declaration as FileDeclaration;

            if (fileDeclaration == null)
                return new TextDeclarationModificationMeasurer();

            switch (fileDeclaration.FileLanguage)
            {
                // TEXT and CPP files use the weight-based measurer; every other language falls to
                // the text measurer.
                case Codice.Tree.Language.TEXT:
                case Codice.Tree.Language.CPP:
                    return new WeightDeclarationModificationMeasurer();

                default:
                    return new TextDeclarationModificationMeasurer();
            }
        }

        /// <summary>
        /// Only results are cleared; ManualMatches keeps the user's choices for the rerun.
        /// </summary>
        void CleanDifferences()
        {
            mDifferences.CleanDifferences();
            mDifferencesCache.Clear();
        }
    }
}
