/*
 * Represents one parsed C/C++ declaration or preprocessor directive as a tree node. The node holds
 * character offsets into the shared translation unit's source, plus a list of child nodes. A node
 * is built either from a libclang cursor, which supplies its kind, spelling and type, or from
 * explicit values for directives found by scanning tokens; in that case the identifier, alias and
 * kind are stored and Cursor stays null. Text, AsciiText, EndText and LocationSpan all read back
 * from the translation unit using Start and End. A non-negative ContainerTextLength or
 * ContainerEndTextLength narrows how much of that text is returned.
 */
using System.Collections.Generic;

using ClangSharp;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    class Node
    {
        internal readonly string Accessibility;
        internal readonly Cursor Cursor;
        internal readonly List<Node> Children = new List<Node>();
        /// <summary>
        /// Start and End are character offsets with End exclusive, which is why LocationSpan reads
        /// End - 1 as the last character; tree building overwrites them after construction.
        /// </summary>
        internal int Start;
        internal int DeclarationStart;
        internal int End;
        internal int DeclarationEnd;
        /// <summary>
        /// Both lengths default to -1, meaning unset; the Has... checks reject any negative value,
        /// so only 0 or more overrides the full span.
        /// </summary>
        internal int ContainerTextLength = DEFAULT_TEXT_LENGTH;
        internal int ContainerEndTextLength = DEFAULT_TEXT_LENGTH;

        internal LocationSpan LocationSpan
        {
            get
            {
                int startCharLine, startCharColumn, startCharOffset;
                // Start maps to the first character; End - 1 maps to the last one, so Start 10 and
                // End 15 gives a span over characters 10 to 14.
                mTranslationUnit.GetCharLocations(Start, out startCharLine, out startCharColumn, out startCharOffset);

                int endCharLine, endCharColumn;
                mTranslationUnit.GetCharLocations(End - 1, out endCharLine, out endCharColumn, out _);

                return new LocationSpan(startCharLine, startCharColumn, endCharLine, endCharColumn);
            }
        }

        internal string AsciiText
        {
            get
            {
                // With a container length set, only that prefix is returned, e.g. Start 100 and
                // ContainerTextLength 12 returns characters 100 to 111 instead of the whole body.
                return mTranslationUnit.AsciiSource.Substring(
                    Start, HasContainerTextLength() ?
                    ContainerTextLength : End - Start);
            }
        }

        internal string Text
        {
            get
            {
                return mTranslationUnit.GetText(
                    Start, HasContainerTextLength() ?
                    ContainerTextLength : End - Start);
            }
        }
        internal string EndText
        {
            get
            {
                // No container end length means there is no trailing text.
                if (!HasContainerEndTextLength())
                {
                    return string.Empty;
                }

                // Returns the last ContainerEndTextLength characters before End, e.g. End 200 and
                // length 1 returns character 199.
                return mTranslationUnit.GetText(
                  End - ContainerEndTextLength,
                  ContainerEndTextLength);
            }
        }

        internal CursorKind CursorKind
        {
            get
            {
                // A kind given by SetCursorKind or by the directive constructor overrides the
                // cursor's own kind.
                return mCursorKind ?? Cursor.Kind;
            }
        }

        internal string Identifier
        {
            get
            {
                return mIdentifier ?? Cursor.Spelling;
            }

            set
            {
                mIdentifier = value;
            }
        }

        internal string Alias
        {
            get
            {
                // Directive nodes get their alias, the directive word, at construction and return
                // it here.
                if (mAlias != null)
                {
                    return mAlias;
                }

                string alias = string.Empty;
                // For a kind missing from the table, TryGetValue sets alias to null, so null is
                // returned rather than the empty string.
                if (mKindToAlias.TryGetValue(CursorKind, out alias))
                {
                    // A plain function cursor without a body becomes "function declaration", which
                    // separates prototypes from definitions; FunctionTemplate gets no suffix.
                    if (CursorKind == CursorKind.FunctionDecl &&
                        !Cursor.IsDefinition)
                    {
                      alias += " declaration";
                    }
                };
                return alias;
            }
        }

        internal Type Type
        {
            get
            {
                // The cursor's type is read once and cached for later calls.
                if (mType == null)
                {
                    mType = Cursor.Type;
                }
                return mType;
            }
        }

        /// <summary>
        /// Builds a node from a cursor, starting with the cursor's full extent as its offsets.
        /// </summary>
        internal Node(TranslationUnit tu, Cursor cursor, string accessibility)
        {
            mTranslationUnit = tu;
            Cursor = cursor;
            Accessibility = accessibility;

            Start = cursor.Extent.Start.Offset;
            End = cursor.Extent.End.Offset;

            mAlias = null;
        }

        /// <summary>
        /// Builds a directive node with explicit offsets; Cursor is not assigned, so Type and
        /// Cursor-based fallbacks depend on the stored identifier, alias and kind.
        /// </summary>
        internal Node(
            TranslationUnit tu,
            string identifier,
            string alias,
            int start,
            int end,
            CursorKind kind)
        {
            mTranslationUnit = tu;
            mIdentifier = identifier;
            mAlias = alias;

            Start = start;
            End = end;

            mCursorKind = kind;
        }

        internal bool HasChildren()
        {
            return Children.Count > 0;
        }

        internal bool HasContainerTextLength()
        {
            return ContainerTextLength != DEFAULT_TEXT_LENGTH &&
                ContainerTextLength >= 0;
        }

        internal bool HasContainerEndTextLength()
        {
            return ContainerEndTextLength != DEFAULT_TEXT_LENGTH &&
                ContainerEndTextLength >= 0;
        }

        internal bool IsManuallyDetected()
        {
            return mIsManuallyDetected;
        }

        internal void SetAsManuallyDetected()
        {
            mIsManuallyDetected = true;
        }

        internal void SetCursorKind(CursorKind kind)
        {
            mCursorKind = kind;
        }

        /// <summary>
        /// Maps cursor kinds to the user-facing labels returned by Alias.
        /// </summary>
        static readonly Dictionary<CursorKind, string> mKindToAlias = new Dictionary<CursorKind, string>
        {
            { CursorKind.UnknownDeclaration, "unknown" },
            { CursorKind.ClassDecl, "class" },
            { CursorKind.ClassTemplate, "class" },
            { CursorKind.Constructor, "constructor" },
            { CursorKind.ConversionFunction, "conversion function" },
            { CursorKind.CxxMethod, "method" },
            { CursorKind.Destructor, "destructor" },
            { CursorKind.EnumDecl , "enum" },
            { CursorKind.FieldDecl, "field" },
            { CursorKind.FunctionDecl, "function" },
            { CursorKind.FunctionTemplate, "function" },
            { CursorKind.Namespace, "namespace" },
            { CursorKind.MacroDefinition, "macro" },
            { CursorKind.MacroExpansion, "macro expansion" },
            { CursorKind.StructDecl, "struct" },
            { CursorKind.TypedefDecl, "typedef" },
            { CursorKind.UnionDecl, "union" },
            { CursorKind.InclusionDirective, "include" },
            { CursorKind.UsingDirective, "using" },
            { CursorKind.VarDecl, "var" }
        };

        /// <summary>
        /// Sentinel meaning "no container length set".
        /// </summary>
        const int DEFAULT_TEXT_LENGTH = -1;
        string mIdentifier;
        CursorKind? mCursorKind;
        Type mType;
        bool mIsManuallyDetected;

        readonly string mAlias;
        readonly TranslationUnit mTranslationUnit;
    }
}
