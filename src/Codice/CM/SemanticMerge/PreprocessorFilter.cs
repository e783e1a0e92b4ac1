/*
 * Merges the scanned preprocessor directives into the declaration tree and prunes macro expansions
 * that sit inside other code. ProcessPreprocessorDirectives drops directives overlapping a
 * declaration and appends the rest to the root. It then re-sorts the tree and rebuilds the
 * caller's flat declaration list from it, replacing that list's contents in place.
 * FilterInnerMacroExpansion removes macro-expansion nodes that overlap another declaration or lie
 * between an opening and a closing brace, taking them out of both the flat list and the tree
 * children.
 */
using System.Collections.Generic;
using System.Linq;

using ClangSharp;

namespace Codice.CM.SemanticMerge
{
    class PreprocessorFilter
    {
        internal PreprocessorFilter(TranslationUnit translationUnit)
        {
            mTranslationUnit = translationUnit;
        }

        internal void ProcessPreprocessorDirectives(
            ClangTree tree, List<Node> declarations
        )
        {
            List<Node>
                directives = (new Preprocessor(mTranslationUnit)).GetDirectives();

            RemoveInnerPreprocessorDirectives(
                tree.Root, directives, declarations
            );

            // Surviving directives are added only as top-level children of the root, wherever they
            // appear in the source.
            tree.Root.Children.AddRange(directives);

            // Sorting after the append places directives in source order among the declarations
            // before the flat list is regenerated from the tree.
            DeclarationsSorter.Sort(tree.Root);

            // update parsed declarations
            declarations.Clear();
            declarations.AddRange(DeclarationsSorter.GetDeclarationList(tree.Root));
        }

        internal void FilterInnerMacroExpansion(
            ClangTree tree, List<Node> declarations)
        {
            HashSet<Node> toRemove = new HashSet<Node>();
            // Iterating backwards keeps lower indices valid after Remove, so the index passed to
            // IsMacroExpansionBetweenBraces still matches the node's position.
            for (int i = declarations.Count - 1; i >= 0; i--)
            {
                Node node = declarations[i];

                if (!IsMacroExpansion(node))
                {
                    continue;
                }

                if (IsInDeclaration(node, declarations) ||
                    IsMacroExpansionBetweenBraces(node, i, declarations))
                {
                    declarations.Remove(node);
                    // Removing a node from the flat list does not touch the tree, so removed nodes
                    // are collected here to be stripped from children below.
                    toRemove.Add(node);
                }
            }

            Visitor.VisitContainerNodes(tree.Root, (node)=>
            {
                // Each visited node loses any child collected in toRemove.
                node.Children.RemoveAll((child) => toRemove.Contains(child));
            });
        }

        void RemoveInnerPreprocessorDirectives(
            Node root,
            List<Node> directives,
            List<Node> declarations)
        {
            // backwards to delete items security
            for (int i = directives.Count - 1; i >= 0; i--)
            {
                Node directive = directives[i];
                if (IsInDeclaration(directive, declarations))
                {
                    directives.RemoveAt(i);
                }
            }
        }

        bool IsInDeclaration(Node node, List<Node> declarations)
        {
            // Reference equality skips the node itself; overlapping any other declaration counts
            // as being inside one.
            foreach (Node compareNode in declarations)
            {
                if (node == compareNode)
                {
                    continue;
                }

                if (IsInnerDeclaration(compareNode, node))
                {
                    return true;
                }
            }

            return false;
        }

        bool IsInnerDeclaration(Node node, Node nodeToCheck)
        {
            // True when either end of nodeToCheck lies within node's inclusive range; e.g. node
            // 10..50 and nodeToCheck 40..60 match because 40 is in range, but a nodeToCheck that
            // encloses node, such as 0..100, does not.
            return nodeToCheck.End >= node.Start && nodeToCheck.End <= node.End
                || nodeToCheck.Start >= node.Start && nodeToCheck.Start <= node.End;
        }

        bool IsMacroExpansionBetweenBraces(
            Node node, int index, List<Node> declarations)
        {

            // The search window runs from the start of the nearest non-macro declaration before
            // the node to the start of the nearest one after it.
            int startPosition = GetStartPositionForMacroSearch(index - 1, declarations);
            int endPosition = GetEndPositionForMacroSearch(index + 1, declarations);

            // Checks for a '{' between the window start and node.Start, and below for a '}'
            // between node.End and the window end, through
            // CharacterFinder.IsOutsideCommentsInRange; both must hold.
            bool isPrecededByOpenBrace = CharacterFinder
                .IsOutsideCommentsInRange(
                     mTranslationUnit,
                     startPosition,
                     node.Start,
                     OPEN_BRACE_TO_FIND
                );

            bool isSucceddedByEndBrace =  CharacterFinder
                .IsOutsideCommentsInRange(
                     mTranslationUnit,
                     node.End,
                     endPosition,
                     CLOSE_BRACE_TO_FIND
                );

            return isPrecededByOpenBrace && isSucceddedByEndBrace;
        }

        int GetStartPositionForMacroSearch(int startIndex, List<Node> declarations)
        {
            for (int i = startIndex; i >= 0; i--)
            {
                // Neighbouring macro expansions are skipped, so the window reaches the nearest
                // real declaration.
                if (IsMacroExpansion(declarations[i]))
                {
                    continue;
                }

                return declarations[i].Start;
            }

            // With no earlier non-macro declaration, the window begins at the start of the file.
            return 0;
        }

        int GetEndPositionForMacroSearch(int endIndex, List<Node> declarations)
        {
            for (int i = endIndex; i < declarations.Count; i++)
            {
                if (IsMacroExpansion(declarations[i]))
                {
                    continue;
                }

                return declarations[i].Start;
            }

            // With no later non-macro declaration, the window ends at the end of the source.
            return mTranslationUnit.AsciiSource.Length;
        }

        bool IsMacroExpansion(Node node)
        {
            return node.CursorKind == CursorKind.MacroExpansion;
        }

        static readonly char[] OPEN_BRACE_TO_FIND = new char[] { '{' };
        static readonly char[] CLOSE_BRACE_TO_FIND = new char[] { '}' };

        TranslationUnit mTranslationUnit;
    }
}
