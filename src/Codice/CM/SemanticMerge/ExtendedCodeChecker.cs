/*
 * After DeclarationExtender has widened the root's direct children, checks whether the added text
 * contains code instead of only blanks and comments. The added text lies between the libclang
 * range (DeclarationStart/DeclarationEnd) and the extended range (Start/End). Where a listed
 * character appears outside comments, that text is split off as a new UnknownDeclaration node next
 * to the declaration, and the declaration is shrunk. The same check is applied to the text after
 * the last declaration of the translation unit. The number and total length of the created nodes
 * are exposed for CParser's stats.
 */
using System;

using ClangSharp;

namespace Codice.CM.SemanticMerge
{
    internal class ExtendedCodeChecker
    {
        internal int UnknownCodeLength { get; private set; }
        internal int UnknownDeclarationsCount { get; private set; }

        internal ExtendedCodeChecker(TranslationUnit translationUnit, Node tree)
        {
            mTranslationUnit = translationUnit;
            mTree = tree;
        }

        internal void CheckExtendedCode()
        {
            // Walks backwards because inserting at nodePosition or nodePosition + 1 only shifts
            // children that were already checked.
            for (int i = mTree.Children.Count - 1; i >= 0; i--)
            {
                CheckExtendedDeclaration(mTree.Children[i], i);
            }

            CheckExtendedUnitTranslation();
        }

        void CheckExtendedDeclaration(Node node, int nodePosition)
        {
            // The end is checked first so that nodePosition + 1 still points right after the node;
            // a later insertion at nodePosition then pushes both forward together.
            CheckExtendedDeclarationEnd(node, nodePosition);

            CheckExtendedDeclarationStart(node, nodePosition);
        }

        void CheckExtendedDeclarationStart(Node node, int nodePosition)
        {
            if (!TryFindInvalidExtendedCode(node.Start, node.DeclarationStart,
                    out int startPosition))
                return;

            // Directive nodes give up all of their leading text and start at their libclang start.
            // Other nodes start just past the found character, after skipping blanks. Example:
            // Start 100, character found at 104, two spaces after it give a new start of 107 and
            // an unknown node at [100, 107).
            startPosition = Preprocessor.mDirectives.Contains(node.Alias) ?
                node.DeclarationStart :
                GetExtendedPosition(startPosition + 1);

            Node unknownDeclaration = GenerateUnknownDeclaration(
                node.Start, startPosition);

            mTree.Children.Insert(nodePosition, unknownDeclaration);

            // The header length shrinks by the same amount, so the header still ends at the same
            // absolute offset.
            if (node.HasContainerTextLength())
                node.ContainerTextLength -= (startPosition - node.Start);

            node.Start = startPosition;
        }

        void CheckExtendedDeclarationEnd(Node node, int nodePosition)
        {
            if (IsValidExtendedDeclarationEnd(node))
                return;

            // The end moves past trailing blanks, and the unknown node takes everything from there
            // to the extended End.
            node.DeclarationEnd = GetExtendedPosition(node.DeclarationEnd);

            Node unknownDeclaration = GenerateUnknownDeclaration(
                node.DeclarationEnd, node.End);

            mTree.Children.Insert(nodePosition + 1, unknownDeclaration);

            if (node.HasContainerEndTextLength())
                node.ContainerEndTextLength -= (node.End - node.DeclarationEnd);

            node.End = node.DeclarationEnd;
        }

        void CheckExtendedUnitTranslation()
        {
            // limitEnd is where the file's trailing text begins.
            int limitEnd = mTree.End - mTree.ContainerEndTextLength;
            bool detectedForbiddenCharacter = false;

            int position = mTree.End - 1;

            // Scans backwards. Any character other than '\n' or '\r' outside a comment stops the
            // scan, including spaces and tabs.
            for (; position >= limitEnd; position--)
            {
                if (!IsForbiddenCharInTranslationUnitEndText(position))
                    continue;

                detectedForbiddenCharacter = true;
                break;
            }

            if (!detectedForbiddenCharacter)
                return;

            // The unknown node runs from limitEnd to just past the last such character, plus any
            // whitespace that follows. The remaining text stays as the file's trailer.
            position++;
            position = GetExtendedPosition(position);

            Node unknownDeclaration = GenerateUnknownDeclaration(limitEnd, position);

            mTree.Children.Add(unknownDeclaration);
            mTree.ContainerEndTextLength = mTranslationUnit.AsciiSource.Length - position;
        }

        Node GenerateUnknownDeclaration(int start, int end)
        {
            // Both counters accumulate over every node this checker creates.
            UnknownDeclarationsCount++;
            UnknownCodeLength += (end - start);
            return new Node(mTranslationUnit, String.Empty, null, start,
                end, CursorKind.UnknownDeclaration);
        }

        bool TryFindInvalidExtendedCode(int start, int end, out int position)
        {
            position = CharacterFinder.FindOutsideCommentsInRange(mTranslationUnit,
                start, end, FORBIDDEN_CHARACTERS);

            return position != -1;
        }

        int GetExtendedPosition(int position)
        {
            string text = mTranslationUnit.GetText(position);

            // Counts the whitespace, newlines included, at the start of the text returned from
            // position.
            int leadingBlanksCount = text.Length - text.TrimStart().Length;

            return position = position + leadingBlanksCount;
        }

        bool IsValidExtendedDeclarationEnd(Node node)
        {
            string text = mTranslationUnit.GetText(node.Start,
                node.DeclarationEnd - node.Start);

            bool declarationEndsWithClosingForwardBrace = text.TrimEnd().EndsWith(CLOSE_BRACE);
            bool declarationEndsWithClosingSemicolon = text.TrimEnd().EndsWith(SEMICOLON);

            bool containsForbiddenCharInExtendedEnd = TryFindInvalidExtendedCode(
                node.DeclarationEnd, node.End, out int position);

            // The extension is accepted when the libclang text does not end in '}' or ';', or when
            // no listed character occurs outside comments in [DeclarationEnd, End).
            return (!declarationEndsWithClosingForwardBrace && !declarationEndsWithClosingSemicolon) ||
                !containsForbiddenCharInExtendedEnd;
        }

        bool IsForbiddenCharInTranslationUnitEndText(int position)
        {
            string readText = mTranslationUnit.GetText(position, 1);

            if (readText == NEWLINE ||
                readText == CARRIAGE_RETURN)
                return false;

            // Text inside comments may stay in the trailer; anything else is reported.
            return !CommentsChecker.IsWithinComment(mTranslationUnit, position);
        }

        readonly char[] FORBIDDEN_CHARACTERS = new char[]
            { '{', '}',
              '[', ']',
              ';', ',',
              '#', '\'', '"', '/' };

        const string CLOSE_BRACE = "}";
        const string SEMICOLON = ";";
        const string NEWLINE = "\n";
        const string CARRIAGE_RETURN = "\r";

        TranslationUnit mTranslationUnit;
        Node mTree;
    }
}
