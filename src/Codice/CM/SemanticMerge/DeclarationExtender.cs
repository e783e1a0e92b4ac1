/*
 * Widens the source ranges of declaration nodes so that, within each container, the sibling ranges
 * cover the container's body without gaps, with blank lines and comments between declarations
 * given to the following one. ExtendDeclarations visits every node that has children. For the
 * translation unit the body ends at the end of the file; for other containers, braces are located
 * in the node's own text. ExtendChildren then walks the children from last to first, saving each
 * libclang range in DeclarationStart/DeclarationEnd before overwriting Start and End. When braces
 * are not found or the computed header and trailer would overlap the children, the children are
 * collapsed to empty ranges instead.
 */
using System;
using System.Linq;

using ClangSharp;

namespace Codice.CM.SemanticMerge
{
    // This class extends node limits, because Libclang does not give the full extension 
    // of the declaration
    // For example :
    //            int sum (int a, int b) { return a + b; }
    //            int Declaration.Start = 4, Declaration.End = 22
    // After extension the position will be :
    //            int Declaration.Start = 0, Declaration.End = 40
    // In case Libclang does not find containers, this class will look for the containers itself
    internal class DeclarationExtender
    {
        internal DeclarationExtender(TranslationUnit tu)
        {
            mTranslationUnit = tu;
        }

        internal void ExtendDeclarations(Node root)
        {
            // A root without children only gets its end set to the end of the file.
            if (root.HasChildren())
            {
                Visitor.VisitContainerNodes(root, ExtendDecls);
            }
            else
            {
                ExtendUnitTranslation(root);
            }

            // The root keeps only its trailing text as its own range and has no header. Example:
            // with a 100-character source and trailing text starting at 90, ContainerEndTextLength
            // is 10, so Start becomes 90.
            root.Start = root.End - root.ContainerEndTextLength;
            root.ContainerTextLength = 0;
        }

        void ExtendDecls(Node node)
        {
            bool isTranslationUnit = (node.CursorKind == CursorKind.TranslationUnit);

            EndLimiter endLimiter;

            if (isTranslationUnit)
                endLimiter = ExtendUnitTranslation(node);
            else
                endLimiter = ExtendDeclaration(node);

            // Null means the children were already collapsed, so they must not be extended.
            if (endLimiter == null)
                return;

            ExtendChildren(node, endLimiter);
        }

        EndLimiter ExtendDeclaration(Node node)
        {
            string declarationText = node.AsciiText;

            // On success, startOffset is relative to the node's text and marks where the
            // container's trailing text begins.
            if (!CharacterFinder.FindBraces(declarationText, out int endOffset, out int startOffset))
            {
                ConcatChildrenEndStart(node);
                return null;
            }

            EndLimiter endLimiter = new EndLimiter();

            if (node.HasChildren())
            {
                // With children present, the trailer is moved to the start of its line, bounded by
                // the last child's end as an offset within the node's text.
                startOffset = CharacterFinder.FindStartOfLine(
                    startOffset,
                    node.Children.Last().End - node.Start,
                    declarationText);
            }

            // Example: text length 50 with startOffset 47 gives a trailer of 3 characters.
            endLimiter.ContainerEndTextLength = declarationText.Length - startOffset;

            endLimiter.Offset = startOffset + node.Start;

            // The header runs to the end of the line holding the first '{', bounded by the first
            // child's start (0 without children). The result is absolute, hence node.Start is
            // subtracted next.
            int containerTextLength = CharacterFinder.FindEndOfLine(mTranslationUnit,
                node.Start + declarationText.IndexOf(OPEN_BRACE_CHAR),
                (node.HasChildren()) ? node.Children[0].Start : 0);

            node.ContainerTextLength = containerTextLength - node.Start;

            // If the trailer would start before the last child ends, or the header would reach
            // past the first child's start, the ranges conflict and the children are collapsed.
            if (endLimiter.Offset < node.Children[node.Children.Count - 1].End ||
                (node.Start + node.ContainerTextLength) > node.Children[0].Start)
            {
                ConcatChildrenEndStart(node);
                return null;
            }

            node.End = endLimiter.Offset + endLimiter.ContainerEndTextLength;

            node.ContainerEndTextLength = endLimiter.ContainerEndTextLength;

            return endLimiter;
        }

        EndLimiter ExtendUnitTranslation(Node node)
        {
            EndLimiter endLimiter = new EndLimiter();
            // For the file, the trailing text starts at the end of the line after the last child,
            // and the node ends at the end of the source.
            endLimiter.Offset = GetUnitTranslationOffset(node);
            node.End = mTranslationUnit.AsciiSource.Length;
            node.ContainerEndTextLength = mTranslationUnit.AsciiSource.Length - endLimiter.Offset;

            return endLimiter;
        }

        int GetUnitTranslationOffset(Node node)
        {
            if (!node.HasChildren())
                return 0;

            Node lastChild = node.Children[node.Children.Count - 1];

            if (!lastChild.IsManuallyDetected())
                return CharacterFinder.FindEndOfLine(mTranslationUnit,
                    lastChild.End, mTranslationUnit.AsciiSource.Length);

            // For a manually detected last child, the search first moves to the next ';' outside
            // comments after it, or stays at its End when there is none, and then goes to the end
            // of that line.
            int outsideCommentEnd = CharacterFinder.FindOutsideCommentsInRange(mTranslationUnit,
                lastChild.End, mTranslationUnit.AsciiSource.Length,
                new char[] { SEMICOLON_CHAR });

            if (outsideCommentEnd == -1)
                outsideCommentEnd = lastChild.End;

            return CharacterFinder.FindEndOfLine(mTranslationUnit,
                outsideCommentEnd, mTranslationUnit.AsciiSource.Length);
        }

        void ExtendChildren(Node node, EndLimiter endLimiter)
        {
            if (!node.HasChildren())
                return;

            // Walks backwards so each child can end exactly where the following sibling begins;
            // endLimiter.Offset carries that boundary down.
            for (int i = node.Children.Count - 1; i >= 0; i--)
            {
                Node currentNode = node.Children[i];

                // The libclang range is saved before Start and End are overwritten;
                // ExtendedCodeChecker compares the two later.
                currentNode.DeclarationStart = currentNode.Start;
                currentNode.DeclarationEnd = currentNode.End;

                if (i > 0)
                {
                    int endPreviousDeclaration = FindEndOfLastDeclaration(
                        node.Children[i - 1].End,
                        currentNode.Start);

                    // The child starts at the end of the line holding the previous sibling's
                    // terminator, bounded by the child's own start.
                    currentNode.Start = CharacterFinder.FindEndOfLine(
                        mTranslationUnit, endPreviousDeclaration, currentNode.Start);
                }
                else
                {
                    // The first child starts right after the container header; Math.Max treats a
                    // negative header length as 0.
                    currentNode.Start = node.Start + Math.Max(0, node.ContainerTextLength);
                }

                if (endLimiter.Offset < currentNode.Start)
                {
                    // A start beyond the limit means overlapping ranges. This exception reaches
                    // CParserSyntaxTreeBuilder.DoParse, which turns it into a failed parse.
                    throw new ClangSharp.ClangException();
                }

                // Example: limit 200 and start 150 give the child [150, 200), and 150 becomes the
                // limit for the previous sibling.
                currentNode.End = endLimiter.Offset;

                endLimiter.Offset = currentNode.Start;
            }
        }

        /// <summary>
        /// A '}' found outside comments between the two declarations wins. Otherwise the ';'
        /// position is used, and Math.Max falls back to the previous end when the search returns
        /// -1: previous end 40 and no ';' gives 40.
        /// </summary>
        int FindEndOfLastDeclaration(int endPreviousDeclaration, int startDeclaration)
        {
            int previousNodeEndForwardBrace = CharacterFinder.FindOutsideCommentsInRange(
                mTranslationUnit,
                endPreviousDeclaration,
                startDeclaration,
                new char[] { CLOSE_BRACE_CHAR });

            if (previousNodeEndForwardBrace != -1)
                return previousNodeEndForwardBrace;

            int previousNodeEndForwardSemicolon = CharacterFinder.FindOutsideCommentsInRange(
                mTranslationUnit,
                endPreviousDeclaration,
                startDeclaration,
                new char[] { SEMICOLON_CHAR });

            return Math.Max(endPreviousDeclaration, previousNodeEndForwardSemicolon);
        }

        /// <summary>
        /// Each child gets an empty range at its own start.
        /// </summary>
        void ConcatChildrenEndStart(Node node)
        {
            foreach (Node n in node.Children)
            {
                n.End = n.Start;
            }
        }

        /// <summary>
        /// Offset is the moving absolute boundary used by ExtendChildren; ContainerEndTextLength is
        /// the length of the container's closing text.
        /// </summary>
        class EndLimiter
        {
            internal int Offset;
            internal int ContainerEndTextLength;
        }

        const char SEMICOLON_CHAR = ';';
        const char OPEN_BRACE_CHAR = '{';
        const char CLOSE_BRACE_CHAR = '}';

        TranslationUnit mTranslationUnit;
    }
}
