/*
 * Maps nodes from a clang parse to declaration objects for C and C++ files. ConvertNode switches
 * on the node's cursor kind; most cases copy the identifier, alias, location and text. Some cases
 * derive extra data by reading asciiSource at cursor offsets: parameter lists come from ParmDecl
 * children, and constructor initializer lists, macro replacement text, field type words and
 * using-directive names come from the same text. A class whose text starts with "[" yields null,
 * and any kind not listed throws ClangException.
 */
using ClangSharp;
using Codice.Tree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Codice.CM.SemanticMerge
{
    internal class TreeConverter
    {
        /// <summary>
        /// Every offset-based helper indexes this text with cursor offsets, so those offsets must
        /// be counted in this same string.
        /// </summary>
        readonly string asciiSource;
        readonly TranslationUnit tu;

        public readonly IList<Declaration> Directives = new List<Declaration>();

        public TreeConverter(TranslationUnit tu)
        {
            this.asciiSource = tu.AsciiSource;
            this.tu = tu;
        }

        public Declaration ConvertNode(Node node)
        {
            var cursor = node.Cursor;
            var text = node.Text;
            var accessibility = node.Accessibility;
            var locationSpan = node.LocationSpan;

            switch (node.CursorKind)
            {
                case CursorKind.TranslationUnit:
                    return BuildFileDeclaration(node);

                case CursorKind.UnknownDeclaration:
                    return new IncompleteDeclaration(node.Identifier, node.Alias, null, null, null, locationSpan, text);

                case CursorKind.InclusionDirective:
                    // An inclusion written with #import gets the alias "import"; any other
                    // inclusion keeps the node's alias.
                    var hasImport = node.AsciiText.Contains("#import");
                    return new UsingDeclaration(node.Identifier, hasImport ? "import" : node.Alias, null, null, null, locationSpan, text, node.Start, node.End);

                case CursorKind.EnumDecl:
                    return new EnumDeclaration(node.Identifier, node.Alias,
                        null, null, null, locationSpan, text, null, null, null);

                case CursorKind.StructDecl:
                case CursorKind.UnionDecl:
                    return new TypeDeclaration(node.Identifier, node.Alias,
                        null, null, null, locationSpan, text, node.EndText, null, null, node.Start, node.End);

                case CursorKind.ClassDecl:
                case CursorKind.ClassTemplate:
                    // Callers must expect null here for class text that starts with an attribute
                    // bracket.
                    if (text.StartsWith("["))  // attributes
                            return null;
                        return new TypeDeclaration(node.Identifier, node.Alias, null, null, null,
                            locationSpan, text, node.EndText, null, null, node.Start, node.End);

                case CursorKind.Namespace:
                   return new NamespaceDeclaration(
                       node.Identifier, node.Alias,
                       null, null, null, locationSpan,
                       text, node.EndText, node.Start, node.End);

                case CursorKind.FieldDecl:
                case CursorKind.VarDecl:
                    // The type is the first whitespace-delimited word at the start of the extent,
                    // e.g. "int" for "int count;"; if that word begins with the field's own name,
                    // no type is recorded.
                    var parentNodeType = GetWordStartingAt(cursor.Extent.Start);
                    if (parentNodeType.StartsWith(node.Identifier)) // this was lost because field/var also have Mangling
                        parentNodeType = string.Empty;

                    return new FieldDeclaration(node.Identifier, node.Alias, null, null, null, locationSpan,
                                                text, parentNodeType, null, null, node.Start, node.End);

                // Destructors get no parameters and no return type; the accessibility is wrapped
                // in a one-element modifier list.
                case CursorKind.Destructor:
                    return new MethodDeclaration(node.Identifier, node.Alias,
                                                 null, null, null, locationSpan,
                                                 text, null, new List<string> { accessibility },
                                                 null, null, null, node.Start, node.End);

                // Unlike other methods, constructors also carry the initializer list extracted
                // from their text.
                case CursorKind.Constructor:
                    return new MethodDeclaration(node.Identifier, node.Alias, null, null, null, locationSpan,
                                                 text, null, new List<string> { accessibility }, FindParams(cursor), RetrieveInitializerList(text), null,
                                                 node.Start, node.End);

                case CursorKind.CxxMethod:
                    return new MethodDeclaration(node.Identifier, node.Alias, null, null, null, locationSpan,
                                                 text, cursor.ResultType.Spelling, new List<string> { accessibility }, FindParams(cursor), null, null,
                                                 node.Start, node.End);
                
                case CursorKind.FunctionDecl:
                case CursorKind.FunctionTemplate:
                    return new MethodDeclaration(node.Identifier, node.Alias, null, null, null, locationSpan,
                                                 text, cursor.ResultType.Spelling, null, FindParams(cursor), null, null,
                                                 node.Start, node.End);

                // The return type is the first whitespace-separated word of the cursor's source
                // text.
                case CursorKind.ConversionFunction:
                    return new MethodDeclaration(node.Identifier, node.Alias, null, null, null, locationSpan,
                                                 text, GetFirstWord(cursor), null, FindParams(cursor), null, null,
                                                 node.Start, node.End);

                // Replacement text runs from just after the macro name to the end of the extent;
                // e.g. an extent at offset 100 with the spelling "MAX" is read from offset 103.
                case CursorKind.MacroDefinition:
                    return new MacroDeclaration(node.Identifier, node.Alias, null, null, null, locationSpan,
                                                text, RetrieveMacroReplacement(cursor),
                                                node.Start, node.End);

                case CursorKind.UsingDirective:
                    // Uses the word at the cursor location with trailing semicolons trimmed, e.g.
                    // "std;" becomes "std".
                    return new UsingDeclaration(GetWordStartingAt(cursor.Location).TrimEnd(';'), node.Alias, null, null, null, locationSpan, text, node.Start, node.End);

                case CursorKind.TypedefDecl:
                   return new TypedefDeclaration(
                       node.Identifier, node.Alias, null, null,
                       locationSpan, text, node.EndText,
                       node.Start, node.End);

                case CursorKind.PreprocessingDirective:
                case CursorKind.MacroExpansion:
                    return new PreprocessorDirectiveDeclaration(node.Identifier, node.Alias, text, locationSpan, node.Start, node.End);

                default:
                    throw new ClangException("Unexpected CursorKind: " + cursor.Kind.ToString());
            }
        }

        /// <summary>
        /// The span runs from (0,0) to the translation unit's end, with its line and column made
        /// zero-based; errors are always null.
        /// </summary>
        private Declaration BuildFileDeclaration(Node node)
        {
            List<Error> errors = null;

            Declaration result = new FileDeclaration(Language.C, null,
                                                     new LocationSpan(0, 0, tu.End.Line - 1, tu.End.Column - 1),
                                                     String.Empty, node.EndText,
                                                     errors,
                                                     node.Start,
                                                     node.End);

            return result;
        }

        private string RetrieveMacroReplacement(Cursor cursor)
        {
            int start = cursor.Extent.Start.Offset +
                        cursor.Spelling.Length;

            return asciiSource.Substring(start, cursor.Extent.End.Offset - start);
        }

        /// <summary>
        /// Finds the first single colon that is not part of "::" and takes the text between it and
        /// the '{' that opens the body. The match index points at the character before the colon,
        /// so +2 skips both.
        /// </summary>
        private static string RetrieveInitializerList(string code)
        {
            // Example: in "A() : x(1) { }" the match is at index 3, so splitPos is 5, the body
            // starts at 11 and the result is "x(1)"; no match gives an index of 0, which is why
            // splitPos == 2 yields an empty result.
            int splitPos = InitListMatch.Match(code).Index + 2;
            int startBlock = FindBodyStart(code);
            return (splitPos == 2 || startBlock == -1 || splitPos >= startBlock) ?
                   string.Empty :
                   code.Substring(splitPos, startBlock - splitPos).Trim();
        }

        /// <summary>
        /// Walks backwards from the last '}' while counting depth, and returns the '{' that matches
        /// it; with no '}' the loop never runs and -1 is returned.
        /// </summary>
        private static int FindBodyStart(string code)
        {
            int end = code.LastIndexOf('}');
            int depth = 0;
            for (int i = end; i >= 0; i--)
            {
                if (code[i] == '}') depth++;
                else if (code[i] == '{' && --depth == 0) return i;
            }
            return -1;
        }

        private ParameterDeclaration ProcessParameter(Cursor cursor)
        {
            string source = ClangSharp.Util.Substring(asciiSource, cursor.Extent);

            // Single-word text such as "int" is taken as a type with an empty name; multi-word
            // text is split into a type and a name below.
            if (source.Trim().Split(WhiteSpace).Length > 1)
            {
                string name = cursor.Spelling;

                string type;
                if (source.Contains(name))
                {
                    // The type is the text before the name's location. For "const int x"
                    // and name "x", the type is "const int".
                    type = (source == "") ? "" : source.Substring(0, cursor.Location.Offset - cursor.Extent.Start.Offset).Trim();
                }
                else
                {
                    // When the spelling does not occur in the text, the type is everything before
                    // the last whitespace-delimited word.
                    type = GetAllExceptLastWord(cursor.Extent.Start, source.Length);
                }

                return new ParameterDeclaration(type, name);
            }

            return new ParameterDeclaration(source, string.Empty);
        }

        private List<ParameterDeclaration> FindParams(Cursor cursor)
        {
            List<ParameterDeclaration> result = new List<ParameterDeclaration>();

            // Returning Continue moves on to the next sibling without descending, so only direct
            // ParmDecl children are collected, in source order.
            cursor.VisitChildren((c, p) =>
            {
                if (c.Kind == CursorKind.ParmDecl)
                    result.Add(ProcessParameter(c));

                return Cursor.ChildVisitResult.Continue;
            });

            return result;
        }

        /// <summary>
        /// Reads forward from the location until whitespace or the end of the source, so a trailing
        /// ';' stays part of the word.
        /// </summary>
        private string GetWordStartingAt(SourceLocation location)
        {
            int offset = location.Offset;

            while (asciiSource.Length > offset &&
                !WhiteSpace.Contains(asciiSource[offset]))
                offset++;

            return asciiSource.Substring(location.Offset, offset - location.Offset);
        }

        /// <summary>
        /// Steps back from Offset + maxLength to the nearest whitespace character at or before it,
        /// and returns the text from Offset up to that character.
        /// </summary>
        private string GetAllExceptLastWord(SourceLocation location, int maxLength)
        {
            int offset = location.Offset + maxLength;

            while (!WhiteSpace.Contains(asciiSource[offset])) offset--;

            return asciiSource.Substring(location.Offset, offset - location.Offset);
        }

        private string GetFirstWord(Cursor cursor)
        {
            return ClangSharp.Util.Substring(asciiSource, cursor.Extent).Split(WhiteSpace).First();
        }

        static readonly Regex InitListMatch = new Regex("[^:]:[^:]", RegexOptions.Compiled);
        /// <summary>
        /// Used both to split source text into words and to stop the offset scans.
        /// </summary>
        static char[] WhiteSpace = new char[] { ' ', '\t', '\r', '\n', '\v', '\f' };
    }
}
