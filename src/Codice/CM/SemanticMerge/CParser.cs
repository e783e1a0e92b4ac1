/*
 * Parses one C source file on disk with libclang and turns the result into a Codice.Tree.TreeNode
 * hierarchy. Parse builds a ClangTree from the translation unit and runs a fixed sequence of
 * passes over its root: unify declarations, list them, filter preprocessor directives, attach
 * comments, extend declaration ranges, resolve ambiguous declarations and check the extended code.
 * It then records counts in mStats and hands the tree to AdaptTree, which converts nodes
 * recursively with a TreeConverter and regroups conditional directives. mTranslationUnit and
 * mStats are instance state shared with the helpers, so those helpers only work during or after a
 * Parse call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClangSharp;

namespace Codice.CM.SemanticMerge
{
    internal class CParser
    {
        internal CParser(string[] clangArgs)
        {
            mClangArgs = clangArgs;
        }

        /// <summary>
        /// Returns the stats of the most recent Parse. The value is null before any Parse, and
        /// Parse resets it to null, so it stays null if that call throws before the counts are
        /// computed.
        /// </summary>
        internal ParserStats GetStats()
        {
            return mStats;
        }

        Codice.Tree.TreeNode AdaptTree(
            ClangTree tree,
            List<Codice.Tree.Error> parsingErrors)
        {
            // The converter reads the current translation unit, so AdaptTree has to run before
            // Parse disposes it in its finally block.
            TreeConverter nodeConverter = new TreeConverter(mTranslationUnit);

            // The root must convert to a FileDeclaration. The errors list attached on the next
            // line is null when no unknown declarations were found.
            Codice.Tree.FileDeclaration fileDeclaration = nodeConverter.ConvertNode(
                tree.Root) as Codice.Tree.FileDeclaration;

            fileDeclaration.Errors = parsingErrors;

            Codice.Tree.TreeNode result = new Codice.Tree.TreeNode(fileDeclaration);
            // Builds the converted tree depth-first under the file node.
            result = ConvertAndAddChildren(result, tree.Root, nodeConverter);

            ConditionalDirectiveConverter conditionalsConverter =
                new ConditionalDirectiveConverter();
            conditionalsConverter.ConvertToContainerDeclaration(result);

            return result;
        }

        Codice.Tree.TreeNode ConvertAndAddChildren(
            Codice.Tree.TreeNode root,
            Node node,
            TreeConverter converter)
        {
            Codice.Tree.Declaration childrenElement = null;

            // A child whose conversion returns null is skipped together with its whole subtree,
            // because recursion only happens for converted children.
            foreach (Node child in node.Children)
            {
                childrenElement = converter.ConvertNode(child);

                if (childrenElement == null)
                    continue;

                Codice.Tree.TreeNode leaf = new Codice.Tree.TreeNode(childrenElement);

                root.AddChild(ConvertAndAddChildren(
                    leaf, child, converter));
            }

            return root;
        }

        /// <summary>
        /// Returns null rather than an empty list when there is nothing to report.
        /// </summary>
        List<Codice.Tree.Error> GenerateParsingError()
        {
            if (!HasParsingError())
                return null;

            // The message reports the unknown declarations as a count against all top-level
            // declarations and their code as a percentage of the whole source, both formatted by
            // StatsFormatter.
            string errorText = string.Format(
                "Some unknown declarations have been detected, they will be kept as text: \n" +
                " - Number of declarations: {0} \n" +
                " - Code length of declarations: {1}",
                StatsFormatter.GetCount(mStats.UnknownDeclarationsCount,
                    mStats.DeclarationsCount),
                StatsFormatter.GetPercentage(mStats.UnknownCodeLength,
                    mStats.CodeLength));

            Codice.Tree.Error error = new Codice.Tree.Error(errorText);
            return new List<Codice.Tree.Error>() { error };
        }

        internal Codice.Tree.TreeNode Parse(string filePath, ClangIssuesRecoverer recoverer)
        {
            using (ClangSharp.Index index = new ClangSharp.Index())
            {
                // Kept in a field so AdaptTree and GenerateParsingError's stats can reach it. It
                // is disposed in finally, after AdaptTree has already used it.
                TranslationUnit tu = mTranslationUnit = index.CreateTranslationUnit(filePath, mClangArgs);

                try
                {
                    mStats = null;

                    ClangTree tree = ClangTree.Build(mTranslationUnit, filePath);

                    // When the recoverer rewrote the code, the original text is put back into the
                    // unit's source after the tree was built from the rewritten code, so every
                    // later text-based pass reads the original text.
                    if (recoverer.NeedsToRewriteCode())
                        mTranslationUnit.UpdateAsciiSource(recoverer.RestoreOriginalText);

                    // Both unifications run before the declaration list is built, so nodes they
                    // remove are never listed.
                    DeclarationsUnifier declUnifier = new DeclarationsUnifier();
                    declUnifier.UnifyOverlappedDeclarations(tree.Root);
                    declUnifier.UnifyDeclarationWithUnknownComplexType(tree.Root);

                    // Flat pre-order list of every declaration in the tree, with the root
                    // excluded.
                    List<Node> declarations = DeclarationsSorter.GetDeclarationList(tree.Root);

                    PreprocessorFilter filter = new PreprocessorFilter(mTranslationUnit);
                    filter.ProcessPreprocessorDirectives(tree, declarations);
                    filter.FilterInnerMacroExpansion(tree, declarations);

                    CommentAttacher commentAttacher = new CommentAttacher(declarations);
                    commentAttacher.Attach(mTranslationUnit.GetComments());

                    DeclarationExtender extend = new DeclarationExtender(mTranslationUnit);
                    extend.ExtendDeclarations(tree.Root);

                    // Only the root's direct children are relabelled here.
                    declUnifier.ResolveFunctionVariableAmbiguousDeclarations(tree.Root);

                    // The checker inserts UnknownDeclaration nodes into the root's children, so
                    // the child count taken just below already includes them.
                    ExtendedCodeChecker codeChecker = new ExtendedCodeChecker(
                        mTranslationUnit, tree.Root);
                    codeChecker.CheckExtendedCode();

                    mStats = new ParserStats(
                        mTranslationUnit.AsciiSource.Length,
                        codeChecker.UnknownCodeLength,
                        tree.Root.Children.Count,
                        codeChecker.UnknownDeclarationsCount);

                    return AdaptTree(tree, GenerateParsingError());
                }
                finally
                {
                    tu?.Dispose();
                }
            }
        }

        bool HasParsingError()
        {
            // Requires mStats to be set, so it is only valid after the stats are assigned in
            // Parse.
            return mStats.UnknownDeclarationsCount > 0;
        }

        ClangSharp.TranslationUnit mTranslationUnit;
        ParserStats mStats;

        string[] mClangArgs;
    }
}
