/*
 * Shifts the indentation of declaration text by a signed number of columns, where tabs count as
 * tabSpaces columns. When derived from two reference declarations, TextComparer measures the
 * difference, and the amount is positive only when the indent side is Right. Tree fixing applies
 * the shift to a node's declaration and recursively to its children, skipping excluded ids.
 * Declaration fixing rewrites Text, Body and EndText in place. Text is split into lines that keep
 * their terminators, so rejoining preserves the original line breaks.
 */
using System;
using System.Text;
using System.Collections.Generic;

using Codice.Tree;
using Codice.CM.Client.Differences;

namespace Codice.CM.SemanticMerge
{
    public static class IndentationFixer
    {
        internal static void FixTreeIndentation(
            TreeNode treeNode,
            Declaration srcRefDeclaration,
            Declaration dstRefDeclaration,
            List<long> excludedDeclarationsToFix, int tabSpaces)
        {
            TextComparer.Indentation indentation = GetIndent(
                srcRefDeclaration,
                dstRefDeclaration,
                tabSpaces);

            int numWhitespaces = GetNumWhitespaces(indentation);

            FixTreeIndentation(treeNode, numWhitespaces, excludedDeclarationsToFix, tabSpaces);
        }

        internal static void FixDeclarationIndentation(
            Declaration declarationToFix,
            Declaration srcRefDeclaration,
            Declaration dstRefDeclaration, int tabSpaces)
        {
            TextComparer.Indentation indentation = GetIndent(
                srcRefDeclaration,
                dstRefDeclaration,
                tabSpaces);

            int numWhitespaces = GetNumWhitespaces(indentation);

            FixDeclarationIndentation(declarationToFix, numWhitespaces, tabSpaces);
        }

        internal static string FixTextIndentation(
            string text,
            int numWhitespaces, 
            int tabSpaces)
        {
            List<string> lines = GetLines(text);

            StringBuilder sb = new StringBuilder();

            foreach (string line in lines)
            {
                sb.Append(FixLineIndentation(line, numWhitespaces, tabSpaces));
            }

            return sb.ToString();
        }

        public static void FixTreeIndentation(
            TreeNode treeNode,
            int numWhitespaces,
            List<long> excludedDeclarationsToFix, int tabSpaces)
        {
            // A zero shift returns before touching this node or any descendant.
            if (numWhitespaces == 0)
                return;

            FixDeclarationIndentation(treeNode.Declaration, numWhitespaces, tabSpaces);

            if (!treeNode.HasChildren)
                return;

            foreach (TreeNode child in treeNode.Children)
            {
                if (child == null)
                    continue;

                // An excluded child is skipped together with its whole subtree.
                if (IsExcludedNodeToFix(child, excludedDeclarationsToFix))
                    continue;

                FixTreeIndentation(child, numWhitespaces, excludedDeclarationsToFix, tabSpaces);
            }
        }

        public static void FixDeclarationIndentation(
            Declaration declaration,
            int numWhitespaces, int tabSpaces)
        {
            if (numWhitespaces == 0)
                return;

            declaration.Text = FixTextIndentation(declaration.Text, numWhitespaces, tabSpaces);

            IBodyDeclaration bodyDeclaration = declaration as IBodyDeclaration;

            if (bodyDeclaration != null && bodyDeclaration.Body != null)
                bodyDeclaration.Body = FixTextIndentation(bodyDeclaration.Body, numWhitespaces, tabSpaces);

            ContainerDeclaration container = declaration as ContainerDeclaration;

            if (container == null)
                return;

            container.EndText = FixTextIndentation(container.EndText, numWhitespaces, tabSpaces);
        }

        public static string FixLineIndentation(
            string line,
            int numWhitespaces,
            int tabSpaces)
        {
            // Lines that TextComparer counts as empty are returned unchanged, so shifting never
            // adds indentation to blank lines.
            if (TextComparer.IsEmptyLine(line))
                return line;

            if (numWhitespaces > 0)
                return AddLineIndentation(line, numWhitespaces, tabSpaces);

            // Removes leading blanks until the deficit is paid, stopping at the first other
            // character. Example with tabSpaces 4 and shift -2 on "\t  x": the tab brings the
            // shift to +2 and stops the loop, leaving "  x". The 2 extra columns are added back,
            // giving "    x": 6 columns become 4. A line with too little indentation loses only
            // what it has.
            int currentIndex = 0;
            while (currentIndex < line.Length && numWhitespaces < 0)
            {
                if (line[currentIndex] != WHITESPACE && line[currentIndex] != TAB)
                    break;

                int indentSpaces = line[currentIndex] == TAB ? tabSpaces : 1;
                currentIndex++;
                numWhitespaces += indentSpaces;
            }

            line = line.Substring(currentIndex);

            if (numWhitespaces <= 0)
                return line;

            return AddLineIndentation(line, numWhitespaces, tabSpaces);
        }

        static string AddLineIndentation(string line, int numWhitespaces, int tabSpaces)
        {
            // Tabs are used only when the line already starts with one. Example: 10 columns with
            // tabSpaces 4 become 2 tabs and 2 spaces; a space-indented line gets 10 spaces.
            bool isTabIndented = line.StartsWith(TAB.ToString());
            int numTabs = 0;

            if (isTabIndented)
            {
                numTabs = numWhitespaces / tabSpaces;
                numWhitespaces -= numTabs * tabSpaces;
            }

            return new string(TAB, numTabs) + new string(WHITESPACE, numWhitespaces) + line;
        }

        public static TextComparer.Indentation GetIndent(
            Declaration leftDeclaration, 
            Declaration rightDeclaration, int tabSpaces)
        {
            if (leftDeclaration == null || rightDeclaration == null)
                return TextComparer.Indentation.Empty;

            return GetIndent(leftDeclaration.Text, rightDeclaration.Text, tabSpaces);
        }

        public static TextComparer.Indentation GetIndent(
            string leftString,
            string rightString, int tabSpaces)
        {
            if (leftString == null || rightString == null)
                return TextComparer.Indentation.Empty;

            return TextComparer.GetIndent(GetLines(leftString), GetLines(rightString), tabSpaces);
        }

        static int GetNumWhitespaces(TextComparer.Indentation indentation)
        {
            // Any side other than Right yields a negative shift, so indentation is removed.
            if (indentation.IndentSide != TextComparer.IndentSide.Right)
                return -1 * indentation.IndentLength;

            return indentation.IndentLength;
        }

        /// <summary>
        /// Each returned line keeps its terminator; \r\n counts as one, and a lone \r or \n each
        /// ends a line. "a\r\nb\nc" gives "a\r\n", "b\n" and "c". Null or empty text gives an empty
        /// list.
        /// </summary>
        public static List<string> GetLines(string text)
        {
            List<string> lines = new List<string>();

            if (string.IsNullOrEmpty(text))
                return lines;

            char c;
            int currentIndex = 0;
            int lineStartIndex = 0;

            while (currentIndex < text.Length)
            {
                c = text[currentIndex++];

                if (c != EOL_R && c != EOL_N)
                    continue;

                // with \r\n treat together
                if (currentIndex < text.Length && String.Concat(c, text[currentIndex]) == EOL_RN)
                    currentIndex++;

                lines.Add(text.Substring(lineStartIndex, currentIndex - lineStartIndex));
                lineStartIndex = currentIndex;
            }

            // Picks up a final line that has no terminator.
            if (lineStartIndex < text.Length)
                lines.Add(text.Substring(lineStartIndex));

            return lines;
        }

        static bool IsExcludedNodeToFix(TreeNode node, List<long> excludedDeclarationsToFix)
        {
            if (excludedDeclarationsToFix == null)
                return false;

            return excludedDeclarationsToFix.Contains(node.Declaration.Id);
        }

        const char WHITESPACE = ' ';
        const char TAB = '\t';
        const char EOL_N = '\n';
        const char EOL_R = '\r';
        const string EOL_RN = "\r\n";
    }
}
