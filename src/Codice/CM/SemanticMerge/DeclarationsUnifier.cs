/*
 * Repairs sibling lists where libclang reports one source construct as several declarations.
 * UnifyOverlappedDeclarations merges adjacent variable or field nodes whose ranges overlap and
 * removes exact duplicate ranges. UnifyDeclarationWithUnknownComplexType removes struct, union,
 * enum or function nodes that overlap the following variable, and marks later declarations of that
 * variable's type as manually detected. ResolveFunctionVariableAmbiguousDeclarations relabels
 * variables whose text looks like a prototype without a return type as functions. The first two
 * walk the whole tree with an explicit stack; the third only looks at the direct children of the
 * node it receives.
 */
using System.Collections.Generic;

using ClangSharp;

namespace Codice.CM.SemanticMerge
{
    internal class DeclarationsUnifier
    {
        /// <summary>
        /// Detects declarations that use an overlapped undefined type
        /// ----------------------
        /// OverlappedDeclarationsTest
        /// {
        ///    supertype *xint, *xstr;
        ///    unknow2 * yint, yy;
        /// }
        /// ----------------------
        /// Example of overlapped declaration
        /// ----------------------
        /// struct x,
        /// {
        /// int a;
        /// int b;
        /// }xint,
        /// *xstr;
        /// ----------------------
        /// Both complex types are not known so they are unified in 
        /// a single declaration manually detected.
        /// </summary>
        /// <param name="node"></param>
        public void UnifyDeclarationWithUnknownComplexType(Node node)
        {
            // The set lives for the whole traversal, so a type found in one container also marks
            // declarations in containers processed later.
            HashSet<Type> unknownTypes = new HashSet<Type>();
            Stack<Node> nodesToProcess = new Stack<Node>();
            nodesToProcess.Push(node);

            while (nodesToProcess.Count > 0)
            {
                node = nodesToProcess.Pop();

                UnifyDeclarationWithUnknownComplexTypeInChildren(node.Children,
                    nodesToProcess, unknownTypes);
            }
        }

        void UnifyDeclarationWithUnknownComplexTypeInChildren(List<Node> children,
            Stack<Node> nodesToProcess, HashSet<Type> unknownTypes)
        {
            List<int> nodesToRemove = new List<int>();

            for (int i = 0; i < children.Count; i++)
            {
                Node child = children[i];

                // Children are pushed before this list's removals, so the subtree of a type node
                // removed below is still processed.
                if (child.HasChildren())
                    nodesToProcess.Push(child);

                // Uses only types recorded from earlier siblings or previously processed
                // containers.
                if (IsVariableOrFieldOrFunctionDeclaration(child) && unknownTypes.Contains(child.Type))
                {
                    child.SetAsManuallyDetected();
                }

                // The last child has no following sibling to overlap with.
                if (i == children.Count - 1)
                    continue;

                if (!IsTypeDeclaration(child) && !IsFunctionDeclaration(child))
                    continue;

                Node variable;

                if (!IsTypeOverlappedWithTheNextVariableDeclaration(i, child, children, out variable))
                    continue;

                // The variable is kept and its type recorded; the overlapping type or function
                // node is queued for removal.
                unknownTypes.Add(variable.Type);
                nodesToRemove.Add(i);
            }

            // Removal is deferred so the indices used in the loop stay valid.
            RemoveChildrenFromList(children, nodesToRemove);
        }

        /// <summary>
        /// Detects ambiguous statements and converts child node kind to CursorKind.FunctionDecl
        /// ----------------------
        ///foo (bar); // it's a function prototype without return type
        /// ----------------------
        /// </summary>
        public void ResolveFunctionVariableAmbiguousDeclarations(Node node)
        {
            foreach (Node child in node.Children)
            {
                if (!IsVariableDeclaration(child))
                    continue;

                if (!IsConvertibleToFunctionDeclaration(child))
                    continue;

                child.SetCursorKind(CursorKind.FunctionDecl);
            }
        }

        bool IsConvertibleToFunctionDeclaration(Node node)
        {
            // Only the text before the first ';' is inspected.
            string declarationText = CutToSemicolon(node.AsciiText);

            if (ContainsPossibleComment(declarationText))
                return false;

            // An '=' means an initializer, so the node stays a variable.
            if (ContainsAssignation(declarationText))
                return false;

            return IsMethodWithoutReturnType(declarationText);
        }

        /// <summary>
        /// Detects declarations that are overlapped and unify it using comma as separator
        /// The function is used to solve the detection of words between declarations,
        /// this function joins them
        /// ----------------------
        /// VariousTypeswith_comment
        /// {
        ///     char state,
        ///     data,
        ///     // &dfg,
        /// }
        /// ----------------------
        /// </summary>
        public void UnifyOverlappedDeclarations(Node node)
        {
            Stack<Node> nodesToProcess = new Stack<Node>();
            nodesToProcess.Push(node);

            while (nodesToProcess.Count > 0)
            {
                node = nodesToProcess.Pop();

                UnifyOverlappedDeclarationsInChildren(node.Children,
                    nodesToProcess);
            }
        }

        void UnifyOverlappedDeclarationsInChildren(List<Node> children, Stack<Node> nodesToProcess)
        {
            Dictionary<string, Node> positionDeclarations = new Dictionary<string, Node>();

            // Walks backwards so RemoveAt(i) only shifts entries that were already visited.
            for(int i = children.Count - 1; i >= 0; i--)
            {
                if (children[i].HasChildren())
                    nodesToProcess.Push(children[i]);

                // When two nodes share the exact same range, the one seen first (the later one in
                // the list) is removed and the current one kept.
                TryRemoveDeclarationsInSamePosition(
                    children[i],
                    children,
                    positionDeclarations);

                if (i == 0)
                    break;

                Node declarationA = children[i - 1];
                Node declarationB = children[i];

                if (!IsVariableDeclaration(declarationA) &&
                    !IsFieldDeclaration(declarationA))
                    continue;

                if (!IsVariableDeclaration(declarationB) &&
                    !IsFieldDeclaration(declarationB))
                    continue;

                if (!AreDeclarationsOverlapped(declarationA, declarationB))
                    continue;

                // Example: "a" at [10, 20] and "b" at [15, 30] overlap because 20 > 15, so "a"
                // becomes "a, b" ending at 30 and "b" is removed. The merged node can then absorb
                // its own predecessor on the next iteration.
                declarationA.Identifier = declarationA.Identifier + ", " + declarationB.Identifier;
                declarationA.End = declarationB.End;
                children.RemoveAt(i);
            }
        }

        void TryRemoveDeclarationsInSamePosition(
            Node child,
            List<Node> children,
            Dictionary<string, Node> positionDeclarations)
        {
            // The key is "start:end", for example "10:25".
            string nodeRange = string.Format("{0}:{1}",
                child.Start,
                child.End);

            if (!positionDeclarations.ContainsKey(nodeRange))
            {
                positionDeclarations.Add(nodeRange, child);
                return;
            }

            children.Remove(positionDeclarations[nodeRange]);
            positionDeclarations[nodeRange] = child;
        }

        bool IsTypeOverlappedWithTheNextVariableDeclaration(int index, Node type,
            List<Node> children,
            out Node variable)
        {
            variable = null;

            // Type declarations in between are skipped. The first other sibling must be a
            // variable, field or function and must overlap the type, or the search stops.
            for (int i = index + 1; i < children.Count; i++)
            {
                Node candidate = children[i];

                if (IsTypeDeclaration(candidate))
                    continue;

                if (!IsVariableOrFieldOrFunctionDeclaration(children[i]))
                    return false;

                if (!AreDeclarationsOverlapped(type, candidate))
                    return false;

                variable = candidate;
                return true;
            }

            return false;
        }

        bool IsTypeDeclaration(Node node)
        {
            return node.CursorKind == CursorKind.StructDecl ||
                node.CursorKind == CursorKind.UnionDecl ||
                node.CursorKind == CursorKind.EnumConstantDecl ||
                node.CursorKind == CursorKind.EnumDecl;
        }

        bool IsFunctionDeclaration(Node node)
        {
            return node.CursorKind == CursorKind.FunctionDecl;
        }

        bool IsVariableDeclaration(Node node)
        {
            return node.CursorKind == CursorKind.VarDecl;
        }

        bool IsFieldDeclaration(Node node)
        {
            return node.CursorKind == CursorKind.FieldDecl;
        }

        bool IsVariableOrFieldOrFunctionDeclaration(Node node)
        {
            return IsVariableDeclaration(node) || IsFieldDeclaration(node) || IsFunctionDeclaration(node);
        }

        bool AreDeclarationInSamePosition(Node nodeA, Node nodeB)
        {
            return nodeA.Start == nodeB.Start &&
                nodeA.End == nodeB.End;
        }

        /// <summary>
        /// Only compares the first node's end with the second's start, so it relies on the two
        /// nodes being in source order.
        /// </summary>
        bool AreDeclarationsOverlapped(Node node, Node container)
        {
            return node.End > container.Start;
        }

        bool ContainsPossibleComment(string text)
        {
            return text.Contains(LINE_COMMENT) ||
                text.Contains(BLOCK_COMMENT_START);
        }

        bool ContainsAssignation(string text)
        {
            return text.Contains(EQUAL_ASSIGN);
        }

        /// <summary>
        /// Example: "foo(bar)" has "foo" before '(' with no blanks, so it returns true; "int
        /// foo(bar)" has a space, and "x)(" has ')' before '(', so both return false.
        /// </summary>
        bool IsMethodWithoutReturnType(string text)
        {
            int openParenthesesIndex = text.IndexOf(OPEN_PARENTHESES);

            if (openParenthesesIndex == -1)
                return false;

            int closeParenthesesIndex = text.IndexOf(CLOSE_PARENTHESES);

            if (openParenthesesIndex >= closeParenthesesIndex)
                return false;

            string textWithoutArgumentsMethod = text.Substring(
                0, openParenthesesIndex);

            return (textWithoutArgumentsMethod.IndexOfAny(BLANK_CHARS) == -1);
        }

        string CutToSemicolon(string text)
        {
            int semicolonIndex = text.IndexOf(SEMICOLON_CHAR);

            if (semicolonIndex == -1)
                return text;

            return text.Substring(0, semicolonIndex);
        }

        /// <summary>
        /// Indices were added in ascending order, so removing from the last one keeps the earlier
        /// indices valid.
        /// </summary>
        void RemoveChildrenFromList(List<Node> children, List<int> nodesToRemove)
        {
            if (nodesToRemove.Count == 0)
                return;

            for (int i = nodesToRemove.Count - 1; i >= 0; i--)
            {
                children.RemoveAt(nodesToRemove[i]);
            }
        }

        const char SEMICOLON_CHAR = ';';
        const string LINE_COMMENT = "//";
        const string BLOCK_COMMENT_START = "/*";
        const char EQUAL_ASSIGN = '=';
        const char OPEN_PARENTHESES = '(';
        const char CLOSE_PARENTHESES = ')';
        static char[] BLANK_CHARS = new char[] { ' ', '\t', '\n', '\r' };
    }
}
