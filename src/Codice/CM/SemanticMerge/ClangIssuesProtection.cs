using System;
using ClangSharp;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Static search helpers over a translation unit's AsciiSource or a plain string; every
    /// position they return uses NOT_FOUND for no match.
    /// </summary>
    class CharacterFinder
    {
        /// <summary>
        /// -1 is what String.LastIndexOf returns on no match, so its results pass through
        /// FindOutsideCommentsInRange unchanged.
        /// </summary>
        internal const int NOT_FOUND = -1;

        /// <summary>
        /// True when at least one of the characters occurs in [start, end) outside every comment;
        /// an empty range (end &lt;= start) gives false.
        /// </summary>
        internal static bool IsOutsideCommentsInRange(TranslationUnit translationUnit, int start, int end, params char[] characters)
        {
            int index = FindOutsideCommentsInRange(translationUnit, start, end, characters);
            return index != NOT_FOUND;
        }

        /// <summary>
        /// Returns the highest offset in [start, end) holding one of the characters outside any
        /// comment, or NOT_FOUND. Each pass searches backward from current; a hit inside a comment
        /// lets the loop's decrement restart the search just before it. Example: start 0, end 10,
        /// '}' at 8 inside a comment and at 3 outside: the first search finds 8, the next, from 7,
        /// finds 3.
        /// </summary>
        internal static int FindOutsideCommentsInRange(TranslationUnit translationUnit, int start, int end, params char[] characters)
        {
            for (int current = end - 1; current >= start; current--)
            {
                // Counts the characters from start through current, so the backward search never
                // goes below start.
                int length = current - start + 1;

                current = LastIndexOf(translationUnit, current, length, characters);
                if (current == NOT_FOUND)
                    return NOT_FOUND;

                if (!CommentsChecker.IsWithinComment(translationUnit, current))
                    return current;
            }

            return NOT_FOUND;
        }

        /// <summary>
        /// Finds the first '{' and the '}' that brings the nesting count back to zero, e.g.
        /// "a{b{c}d}e" gives first 1 and last 7. Returns false, with last left at NOT_FOUND, when
        /// the count never returns to zero. Braces inside comments or strings are counted like any
        /// other.
        /// </summary>
        internal static bool FindBraces(string text, out int first, out int last)
        {
            first = last = NOT_FOUND;

            int tokens = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char character = text[i];
                if (character == '{')
                {
                    if (first == NOT_FOUND)
                        first = i;

                    tokens++;
                }
                else if (character == '}')
                {
                    tokens--;
                    if (tokens == 0)
                    {
                        last = i;
                        return first != NOT_FOUND;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Scans back from from - 1 and returns the offset just after the nearest '\r' or '\n', or
        /// min when none lies in between; e.g. "ab\ncd" with from 4 and min 0 gives 3.
        /// </summary>
        internal static int FindStartOfLine(int from, int min, string text)
        {
            for (int current = from - 1; current >= min; current--)
            {
                char character = text[current];
                if (character == '\r' || character == '\n')
                    return current + 1;
            }

            return min;
        }

        /// <summary>
        /// Returns the offset just past the first line break at or after start, counting "\r\n" as
        /// one break, or end when none is found. Example: AsciiSource "x;\r\ny", start 0, end 5:
        /// the break at 2 is two characters wide, so the result is 4.
        /// </summary>
        internal static int FindEndOfLine(
            TranslationUnit translationUnit,
            int start,
            int end)
        {
            for (int current = start; current < end; current++)
            {
                int size;
                if (!TryFindEndOfLine(
                    current, end, translationUnit.AsciiSource, out size))
                    continue;

                return current + size;
            }

            return end;
        }

        /// <summary>
        /// Reports whether text[current] begins a line break and how wide it is: 1 for '\n' or a
        /// lone '\r', 2 for "\r\n" when the '\n' lies before limit. Any other character leaves size
        /// at NOT_FOUND.
        /// </summary>
        internal static bool TryFindEndOfLine(int current, int limit, string text, out int size)
        {
            if (current > limit)
            {
                size = NOT_FOUND;
                return false;
            }

            size = 1;
            char character = text[current];
            if (character == '\n')
            {
                return true;
            }

            if (character == '\r')
            {
                if (current + 1 < limit && text[current + 1] == '\n')
                    size = 2;
                return true;
            }

            size = NOT_FOUND;
            return false;
        }

        /// <summary>
        /// Searches backward over the length characters ending at end, that is offsets end - length
        /// + 1 through end. It uses LastIndexOf for one character and LastIndexOfAny for several,
        /// and returns NOT_FOUND without searching when none are given.
        /// </summary>
        static int LastIndexOf(
            TranslationUnit translationUnit,
            int end, int length,
            params char[] characters)
        {
            if (characters.Length == 0)
                return NOT_FOUND;

            if (characters.Length == 1)
            {
                return translationUnit.AsciiSource.LastIndexOf(
                    characters[0], end, length);
            }

            return translationUnit.AsciiSource.LastIndexOfAny(characters, end, length);
        }
    }

    class CommentsChecker
    {
        /// <summary>
        /// True when index lies within any comment extent, both end offsets included. The whole
        /// comment list is walked on every call, so FindOutsideCommentsInRange pays one walk per
        /// candidate hit.
        /// </summary>
        internal static bool IsWithinComment(
            TranslationUnit translationUnit, int index)
        {
            foreach (Comment comment in translationUnit.GetComments())
            {
                if (index < comment.Extent.Start.Offset)
                    continue;

                if (index > comment.Extent.End.Offset)
                    continue;

                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Keeps state between protecting and restoring: mProtectionAgainst records which rewrites were
    /// applied and mPreprocessorDirectives where each reversed directive sits. The same instance
    /// therefore has to serve both the Protect and the Restore calls for one piece of source.
    /// </summary>
    class ClangIssuesRecoverer
    {
        /// <summary>
        /// Bit flags, so both rewrites can be active at the same time.
        /// </summary>
        [Flags]
        internal enum ClangIssues
        {
            None = 0,
            MemsetPlusUnknownSizeof = 1 << 0,
            PreprocessorDirective = 1 << 1
        };

        /// <summary>
        /// Replaces every match with '#' plus the rest of the match reversed, e.g. "#ifdef" becomes
        /// "#fedfi" and "# endif" becomes "#fidne ". Reversal keeps the length, so offsets
        /// elsewhere in the code do not move.
        /// </summary>
        internal string ProtectPreprocessorDirective(string code)
        {
            string pattern = GetPreprocessorDirectivePattern();

            Regex regex = new Regex(pattern);
            MatchEvaluator match_evaluator = delegate(Match match)
            {
                string evaluated_directive = DisablePreprocessorDirective(match);
                return evaluated_directive;
            };

            return regex.Replace(code, match_evaluator);
        }

        internal string ProtectCode(string code)
        {
            return ProtectCodeAgainstMemsetSizeofIssue(code);
        }

        /// <summary>
        /// Undoes the memset prefix on the parsed tree; the tree comes back unchanged when no
        /// prefix was added.
        /// </summary>
        internal TreeNode RestoreOriginalTree(TreeNode tree)
        {
            if (!IsProtectionActivated(ClangIssues.MemsetPlusUnknownSizeof))
                return tree;

            return RemoveDefineMemsetDirective(tree);
        }

        /// <summary>
        /// The recorded offsets are applied to text as is, so it must line up character for
        /// character with the protected code.
        /// </summary>
        internal string RestoreOriginalText(string text)
        {
            return RestorePreprocessorDirective(text);
        }

        internal bool HasProtectedCode()
        {
            return IsProtectionActivated(ClangIssues.MemsetPlusUnknownSizeof);
        }

        internal bool NeedsToRewriteCode()
        {
            return IsProtectionActivated(ClangIssues.PreprocessorDirective);
        }

        string RestorePreprocessorDirective(string text)
        {
            // Reversal undoes itself, so reversing each recorded range a second time brings back
            // the original directive.
            if (!IsProtectionActivated(ClangIssues.PreprocessorDirective))
                return text;

            StringBuilder builder = new StringBuilder(text);
            EnablePreprocessorDirective(builder);

            return builder.ToString();
        }


        string ProtectCodeAgainstMemsetSizeofIssue(string code)
        {
            // Only code containing both "memset" and "sizeof" is changed; otherwise nothing is
            // recorded and the code is returned as is.
            if (code.IndexOf("memset") == CharacterFinder.NOT_FOUND || code.IndexOf("sizeof") == CharacterFinder.NOT_FOUND)
                return code;

            mProtectionAgainst |= ClangIssues.MemsetPlusUnknownSizeof;

            // An 18-character single line defining memset as a macro that expands to *2;
            // RemoveDefineMemsetDirective depends on it being the first line.
            const string ignoreTrick = "#define memset *2\n";
            // Directives recorded before this call are moved by the prefix length so their offsets
            // point into the prefixed text; ones recorded afterwards are already measured there.
            foreach (Line line in mPreprocessorDirectives)
            {
                line.Start += ignoreTrick.Length;
            }
            return ignoreTrick + code;
        }

        /// <summary>
        /// Treats the root's first child as the node for the prepended #define and removes it. It
        /// then walks every remaining node, the root included, with an explicit stack and applies
        /// SubstractLine(1) to each declaration span, one line being the height of the prefix.
        /// </summary>
        TreeNode RemoveDefineMemsetDirective(TreeNode tree)
        {
            TreeNode defineNode = tree.Children[0];
            tree.RemoveChild(defineNode);

            Stack<TreeNode> stack = new Stack<TreeNode>();
            stack.Push(tree);

            while (stack.Count > 0)
            {
                TreeNode current = stack.Pop();
                current.Declaration.LocationSpan.SubstractLine(1);

                if (!current.HasChildren)
                    continue;

                foreach (TreeNode child in current.Children)
                {
                    stack.Push(child);
                }
            }

            return tree;
        }

        string DisablePreprocessorDirective(Match match)
        {
            // Keeps the '#' and reverses the rest; the recorded Line starts one past match.Index,
            // so it covers exactly the reversed characters.
            string originalText = match.Value.Substring(1);

            int start = match.Index + 1;
            int end = start + originalText.Length;
            mPreprocessorDirectives.Add(new Line(start, end - start));

            mProtectionAgainst |= ClangIssues.PreprocessorDirective;
            return match.Value[0] + Reverse(originalText);
        }

        void EnablePreprocessorDirective(StringBuilder code)
        {
            // Each range is read back and written over the same span in reversed form; the length
            // stays the same, so later ranges keep valid offsets.
            foreach (Line preprocessorDirective in mPreprocessorDirectives)
            {
                string directive = code.ToString(
                    preprocessorDirective.Start,
                    preprocessorDirective.Length);

                code.Replace(directive, Reverse(directive),
                    preprocessorDirective.Start,
                    preprocessorDirective.Length);
            }
        }

        string Reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);

            return new string(charArray);
        }

        string GetPreprocessorDirectivePattern()
        {
            return string.Format("#{0}{1}|#{0}{2}|#{0}{3}|#{0}{4}|#{0}{5}|#{0}{6}|#{0}{7}",
                "[ \t]*",
                "pragma", "ifdef", "ifndef", "if",
                "else", "elif", "endif");
        }

        bool IsProtectionActivated(ClangIssues type)
        {
            // True only when every bit of type is set in mProtectionAgainst.
            return (this.mProtectionAgainst & type) == type;
        }

        ClangIssues mProtectionAgainst;
        /// <summary>
        /// Ranges of reversed directive text in match order; ProtectCodeAgainstMemsetSizeofIssue
        /// shifts their Start, which is why Line's fields are writable.
        /// </summary>
        List<Line> mPreprocessorDirectives = new List<Line>();

        class Line
        {
            internal Line(int start, int length)
            {
                Start = start;
                Length = length;
            }

            internal int Start;
            internal int Length;
        }
    }

    /// <summary>
    /// Widens declaration nodes so that comments beside them fall inside their Start and End
    /// offsets. Two dictionaries index the same nodes by first and last line, so a comment's line
    /// finds candidate nodes without a scan of all declarations.
    /// </summary>
    class CommentAttacher
    {
        internal CommentAttacher(IList<Node> declarations)
        {
            mDeclarations = declarations;
            mDeclarationsByFirstLine = new Dictionary<int, List<Node>>();
            mDeclarationsByLastLine = new Dictionary<int, List<Node>>();

            InitializeDeclarationsByFirstLineCache();
            InitializeDeclarationsByLastLineCache();
        }

        /// <summary>
        /// A comment already inside a node is skipped. Otherwise it becomes a trailing comment of a
        /// node ending on its first line, and only failing that a leading comment of a node
        /// starting on its last line. So a comment on a line where one declaration ends and another
        /// begins goes to the one that ends.
        /// </summary>
        internal void Attach(IList<Comment> commentList)
        {
            foreach (Comment comment in commentList)
            {
                if (IsCommentIncludedInNode(comment))
                    continue;

                bool isTrailingComment = TryAttachTrailingComment(comment);
                if (isTrailingComment)
                    continue;

                TryAttachLeadingComment(comment);
            }
        }

        void InitializeDeclarationsByFirstLineCache()
        {
            // Several declarations can start on the same line, so each key holds a list.
            foreach (Node node in mDeclarations)
            {
                int startLine = node.LocationSpan.StartLine;

                List<Node> declarations = null;

                if (!mDeclarationsByFirstLine.TryGetValue(
                    startLine, out declarations))
                {
                    declarations = new List<Node>();
                    mDeclarationsByFirstLine[startLine] = declarations;
                }

                declarations.Add(node);
            }
        }

        void InitializeDeclarationsByLastLineCache()
        {
            // Same grouping keyed on the last line, used by TryAttachTrailingComment.
            foreach (Node node in mDeclarations)
            {
                int endLine = node.LocationSpan.EndLine;

                List<Node> declarations = null;

                if (!mDeclarationsByLastLine.TryGetValue(
                    endLine, out declarations))
                {
                    declarations = new List<Node>();
                    mDeclarationsByLastLine[endLine] = declarations;
                }

                declarations.Add(node);
            }
        }

        bool IsCommentIncludedInNode(Comment comment)
        {
            // True when the comment starts at or after a node's Start and ends no later than its
            // end. For a container kind with children, that end is the first child's Start. So
            // only comments in the container's header count as included, and comments between
            // children stay free to attach to them.
            foreach (Node node in mDeclarations)
            {
                if (comment.Extent.Start.Offset < node.Start)
                    continue;

                // if it's a container we want to find the comments inside the scope
                int nodeEnd = node.End;
                if (ClangTree.ContainerKinds.Contains(node.CursorKind)
                    && node.Children.Count > 0)
                    nodeEnd = node.Children[0].Start;

                if (comment.Extent.End.Offset > nodeEnd)
                    continue;

                return true;
            }

            return false;
        }

        bool TryAttachTrailingComment(Comment comment)
        {
            // The comment's start line is matched against declaration end lines; the chosen node's
            // End grows to the comment's end and never shrinks.
            int line = GetCommentLocationSpan(comment).StartLine;

            List<Node> declarations = null;

            if (!mDeclarationsByLastLine.TryGetValue(
                line, out declarations))
                return false;

            Node node = GetNearestNodeToTrailingComment(
                declarations, comment);

            if (node == null)
                return false;

            node.End = Math.Max(comment.Extent.End.Offset, node.End);
            return true;
        }

        /// <summary>
        /// Returns the first node in list order whose End lies past the comment's start; failing
        /// that, the node with the largest End. Example: nodes ending at 200 and 220 on the
        /// comment's line and a comment starting at 225 give the node ending at 220.
        /// </summary>
        Node GetNearestNodeToTrailingComment(List<Node> nodeList, Comment comment)
        {
            Node nearestNode = null;

            foreach (Node node in nodeList)
            {
                if (node.End > comment.Extent.Start.Offset)
                    return node;

                if (nearestNode == null || node.End > nearestNode.End)
                    nearestNode = node;
            }

            return nearestNode;
        }

        bool TryAttachLeadingComment(Comment comment)
        {
            // Mirror of the trailing case: the comment's end line is matched against declaration
            // start lines, and the chosen node's Start moves back to the comment's start.
            int line = GetCommentLocationSpan(comment).EndLine;

            List<Node> declarations = null;

            if (!mDeclarationsByFirstLine.TryGetValue(
                line, out declarations))
                return false;

            Node node = GetNearestNodeToLeadingComment(
                declarations, comment);

            if (node == null)
                return false;

            node.Start = Math.Min(comment.Extent.Start.Offset, node.Start);
            return true;
        }

        /// <summary>
        /// Only nodes starting at or after the comment's end qualify, and the earliest of them
        /// wins; null when every node starts before the comment ends.
        /// </summary>
        Node GetNearestNodeToLeadingComment(List<Node> nodeList, Comment comment)
        {
            Node nearestNode = null;

            foreach (Node node in nodeList)
            {
                if (node.Start < comment.Extent.End.Offset)
                    continue;

                if (nearestNode == null || node.Start < nearestNode.Start)
                    nearestNode = node;
            }

            return nearestNode;
        }

        /// <summary>
        /// Converts Clang's 1-based lines and columns to values one lower before they are compared
        /// with declaration span lines.
        /// </summary>
        LocationSpan GetCommentLocationSpan(Comment comment)
        {
            return new LocationSpan(
                comment.Extent.Start.Line - 1, comment.Extent.Start.Column - 1,
                comment.Extent.End.Line - 1, comment.Extent.End.Column - 1);
        }

        Dictionary<int, List<Node>> mDeclarationsByFirstLine;
        Dictionary<int, List<Node>> mDeclarationsByLastLine;
        IList<Node> mDeclarations;
    }

    class ConditionalDirectiveConverter
    {
        /// <summary>
        /// Turns each outermost #if/#ifdef/#ifndef … #endif run among root's children into one
        /// container node. It then recurses into every child left at depth zero, which handles
        /// nested runs too. Children are scanned from last to first: an #endif raises depth, and at
        /// depth 1 headerLine keeps its index. A header lowers depth, and at zero the nodes in
        /// between move under the header. Example: [A, #if, B, #endif, C] becomes [A, #if{B}, C].
        /// </summary>
        internal void ConvertToContainerDeclaration(TreeNode root)
        {
            if (!root.HasChildren)
                return;

            int headerLine = CharacterFinder.NOT_FOUND;
            int depth = 0;
            for (int i = root.Children.Count - 1; i >= 0; i--)
            {
                TreeNode preprocessorDirective = root.Children[i];
                if (IsConditionalDirectiveFooter(preprocessorDirective.Declaration))
                {
                    depth++;
                    headerLine = depth == 1 ? i : headerLine;
                    continue;
                }

                if (IsConditionalDirectiveHeader(preprocessorDirective.Declaration))
                {
                    depth--;
                    if (depth != 0)
                        continue;

                    ConditionalInclusionDeclaration conditionalInclusionDeclaration =
                        GetConditionalDeclaration(
                            preprocessorDirective.Declaration,
                            root.Children[headerLine].Declaration);

                    // Indices i + 1 to headerLine - 1 are the enclosed nodes, and the count
                    // headerLine - i also removes the #endif node. Only entries above i are
                    // removed, so the indices still to visit, all below i, stay valid.
                    List<TreeNode> children = root.Children.GetRange(i + 1, headerLine - i - 1);
                    root.Children[i].SetDeclaration(conditionalInclusionDeclaration);
                    root.Children[i].AddChildren(children);
                    root.Children.RemoveRange(i + 1, headerLine - i);
                }

                // Nodes inside an open run are skipped here; they are visited when the recursion
                // reaches the container built for them.
                if (depth != 0)
                    continue;

                ConvertToContainerDeclaration(preprocessorDirective);
            }
        }

        ConditionalInclusionDeclaration GetConditionalDeclaration(
            Declaration headerDeclaration, Declaration footerDeclaration)
        {
            // The combined span runs from the header's start to the footer's end, and the alias is
            // prefixed, e.g. header alias "ifdef" gives "conditional inclusion: ifdef".
            LocationSpan locationSpan = new LocationSpan(
                headerDeclaration.LocationSpan.StartLine,
                headerDeclaration.LocationSpan.StartColumn,
                footerDeclaration.LocationSpan.EndLine,
                footerDeclaration.LocationSpan.EndColumn);

            return new ConditionalInclusionDeclaration(
                headerDeclaration.Identifier,
                CONDITIONAL_INCLUSION_ALIAS + headerDeclaration.Alias,
                locationSpan,
                headerDeclaration.Text, footerDeclaration.Text,
                headerDeclaration.StartOffset, footerDeclaration.EndOffset);
        }

        /// <summary>
        /// #else and #elif are neither header nor footer, so they stay as ordinary children inside
        /// the container.
        /// </summary>
        bool IsConditionalDirectiveHeader(Declaration declaration)
        {
            if (!(declaration is PreprocessorDirectiveDeclaration))
                return false;

            return declaration.Alias == "if"
                || declaration.Alias == "ifdef"
                || declaration.Alias == "ifndef";
        }

        bool IsConditionalDirectiveFooter(Declaration declaration)
        {
            if (!(declaration is PreprocessorDirectiveDeclaration))
                return false;

            return declaration.Alias == "endif";
        }

        const string CONDITIONAL_INCLUSION_ALIAS = "conditional inclusion: ";
    }
}
