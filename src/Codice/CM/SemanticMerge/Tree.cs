/*
 * Builds a Node tree of the declarations libclang reports for one file of a translation unit.
 * Build creates the root from the translation unit cursor and visits its children. ParseAst
 * filters each cursor by file, kind and duplicate name, computes its offsets, adds a Node under
 * its parent and recurses only into container kinds. A single accessibility string is carried
 * through the walk: access specifiers set it, class, struct, union and enum declarations reset it
 * to their default, and each new node copies the current value.
 */
using System.Collections.Generic;
using System.Linq;

using ClangSharp;

namespace Codice.CM.SemanticMerge
{
    class ClangTree
    {
        /// <summary>
        /// Only these kinds are descended into; children of other kinds, such as function bodies or
        /// enumerators, never become nodes.
        /// </summary>
        internal static readonly HashSet<CursorKind> ContainerKinds = new HashSet<CursorKind>
        {
            CursorKind.TypedefDecl,
            CursorKind.Namespace,
            CursorKind.ClassDecl,
            CursorKind.ClassTemplate,
            CursorKind.UnionDecl,
            CursorKind.StructDecl
        };

        /// <summary>
        /// Kinds that become nodes; any other kind is skipped without visiting its children.
        /// </summary>
        static readonly HashSet<CursorKind> _parsed = new HashSet<CursorKind>()
        {
            CursorKind.ClassDecl,
            CursorKind.ClassTemplate,
            CursorKind.Constructor,
            CursorKind.ConversionFunction,
            CursorKind.CxxMethod,
            CursorKind.Destructor,
            CursorKind.EnumDecl,
            CursorKind.FieldDecl,
            CursorKind.FunctionDecl,
            CursorKind.FunctionTemplate,
            CursorKind.Namespace,
            CursorKind.MacroExpansion,
            CursorKind.StructDecl,
            CursorKind.TypedefDecl,
            CursorKind.UnionDecl,
            CursorKind.UsingDirective,
            CursorKind.VarDecl
        };

        static readonly HashSet<CursorKind> _publicDefault = new HashSet<CursorKind>()
        {
            CursorKind.UnionDecl,
            CursorKind.EnumDecl,
            CursorKind.StructDecl
        };

        static readonly HashSet<CursorKind> _privateDefault = new HashSet<CursorKind>()
        {
            CursorKind.ClassDecl,
            CursorKind.ClassTemplate
        };

        /// <summary>
        /// Keyed by spelling cut at the first '&lt;', so template specializations share an entry
        /// with their primary name.
        /// </summary>
        readonly IDictionary<string, ICollection<Cursor>> _alreadyDeclared =
            new Dictionary<string, ICollection<Cursor>>();

        public readonly Node Root;

        TranslationUnit _tu;
        string _accessibility;
        readonly ClangSharp.File _file;

        ClangTree(TranslationUnit tu, string path)
        {
            _tu = tu;

            // Cursors are compared with this file later, so declarations that come from other
            // files are skipped.
            _file = tu.GetFile(path);

            _accessibility = string.Empty;

            Root = new Node(
                _tu,
                _tu.Cursor,
                _accessibility);
        }

        public static ClangTree Build(TranslationUnit tu, string path)
        {
            ClangTree result = new ClangTree(tu, path);
            result.VisitAll();
            return result;
        }

        void VisitAll()
        {
            // ParseAst returns Continue in every case, so siblings are visited and descent happens
            // only through ParseAst's own VisitChildren call.
            _tu.Cursor.VisitChildren((cursor, parent) =>
                ParseAst(cursor, Root));
        }

        Cursor.ChildVisitResult ParseAst(Cursor cursor, Node parent)
        {
            // Access specifiers only update the current accessibility and create no node.
            if (cursor.Kind == CursorKind.CxxAccessSpecifier)
            {
                CheckAccessibility(cursor);
                return Cursor.ChildVisitResult.Continue;
            }

            if (!IsValidCursor(cursor))
                return Cursor.ChildVisitResult.Continue;

            int startOffset;
            int endOffset;
            if (!GetCursorLocation(cursor, out startOffset, out endOffset))
                return Cursor.ChildVisitResult.Continue;

            // The end may move past a trailing ';' before the containment check below.
            endOffset = GetFixedEndOffset(endOffset, parent);

            if (parent != null)
            {
                // A child whose range reaches outside its parent's range is dropped, e.g. parent
                // 100..200 and child 90..150.
                if (parent.Start > startOffset || parent.End < endOffset)
                    return Cursor.ChildVisitResult.Continue;
            }

            // Runs after every check, so a class resets accessibility only when it actually
            // becomes a node, and its members inherit that value.
            CheckAccessibility(cursor);

            Node node = new Node(_tu, cursor, _accessibility);
            node.Start = startOffset;
            node.End = endOffset;

            parent.Children.Add(node);

            // Children are parsed with this node as parent, so their ranges are checked against
            // its offsets.
            if (ContainerKinds.Contains(cursor.Kind))
                cursor.VisitChildren((child, p) => ParseAst(child, node));

            return Cursor.ChildVisitResult.Continue;
        }

        int GetFixedEndOffset(int endOffset, Node parent)
        {
            // Scans forward from the end, skipping characters inside comments; if the first other
            // character is ';', the end moves past it, e.g. "int x;" with end 5 at the ';' becomes
            // 6.
            int offset = endOffset;
            while (offset < parent.End)
            {
                if (CommentsChecker.IsWithinComment(_tu, offset))
                {
                    offset++;
                    continue;
                }

                string t = _tu.GetText(offset, 1);

                // Any other character, including whitespace, keeps the original end; reaching the
                // parent's end does the same.
                if (t != ";")
                    break;

                return offset + 1;
            }

            return endOffset;
        }

        bool IsValidCursor(Cursor cursor)
        {
            if (!cursor.Location.IsValid)
                return false;

            // Cursors from other files, such as included headers, are rejected.
            if (!(cursor.Location.File == _file))
                return false;

            if (!_parsed.Contains(cursor.Kind))
                return false;

            if (cursor.Spelling == null)
                return false;

            // Checked last because it also records the cursor; running it earlier would register
            // cursors that the other filters then reject.
            if (IsCursorAlreadyParsed(cursor))
                return false;

            return true;
        }

        bool IsCursorAlreadyParsed(Cursor cursor)
        {
            // e.g. "vector<int>" and "vector" both yield the key "vector".
            string uniqueIdName = new string(cursor.Spelling.TakeWhile(
                   (c) => c != '<').ToArray());

            ICollection<Cursor> foundCursors;
            if (_alreadyDeclared.TryGetValue(uniqueIdName, out foundCursors))
            {
                // The same name at the same offset means libclang reported the same declaration
                // again.
                if (foundCursors.Any(
                    (c) => c.Location.Offset == cursor.Location.Offset))
                {
                    // full match fully declared
                    return true;
                }

                // The same name at a different offset is recorded, and both become nodes.
                foundCursors.Add(cursor);
                // there is one, but declared in different places
                // eg, forward declaration

                return false;
            }

            _alreadyDeclared[uniqueIdName] = new List<Cursor>() { cursor };

            return false;
        }

        bool GetCursorLocation(Cursor cursor, out int startOffset, out int endOffset)
        {
            // When the extent is unusable, the range falls back to the spelling at the cursor's
            // location, e.g. location 40 and spelling "Foo" gives 40..43.
            if (IsValidCursorExtentLocation(cursor))
            {
                startOffset = cursor.Extent.Start.Offset;
                endOffset = cursor.Extent.End.Offset;
                return true;
            }

            startOffset = cursor.Location.Offset;
            endOffset = startOffset + cursor.Spelling.Length;

            if (!cursor.Location.IsValid)
                return false;

            // A range that runs backwards or past the end of the source is rejected.
            if (endOffset < startOffset || endOffset > _tu.AsciiSource.Length)
                return false;

            return true;
        }

        bool IsValidCursorExtentLocation(Cursor cursor)
        {
            SourceLocation start = cursor.Extent.Start;
            SourceLocation end = cursor.Extent.End;

            if (!start.IsValid || !end.IsValid)
                return false;

            // The extent is rejected when it ends before it starts or runs past the end of the
            // source.
            if (end.Offset < start.Offset || end.Offset > _tu.AsciiSource.Length)
                return false;

            return true;
        }

        void CheckAccessibility(Cursor cursor)
        {
            // CxxAccessSpecifier is not in _parsed, so ParseAst passes it here before calling
            // IsValidCursor.
            if (cursor.Kind == CursorKind.CxxAccessSpecifier)
            {
                // libclang gives this cursor an empty spelling, so its text is read instead.
                // Example: "public:" becomes "public".
                _accessibility = _tu.GetText(cursor.Extent.Start.Offset,
                    cursor.Extent.End.Offset - cursor.Extent.Start.Offset).Replace(":", "").Trim();
                return;
            }

            // Class kinds set "private" and struct, union and enum kinds set "public"; the value
            // stays until the next specifier or reset, and other kinds leave it unchanged.
            if (_privateDefault.Contains(cursor.Kind))
            {
                _accessibility = "private";
                return;
            }

            if (_publicDefault.Contains(cursor.Kind))
            {
                _accessibility = "public";
                return;
            }
        }
    }
}
