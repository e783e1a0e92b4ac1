/*
 * Declares the callback type libclang calls during a child walk and the set of libclang functions
 * the managed wrappers go through. Handles to an index, translation unit or file travel as nint,
 * while cursors, types, locations, ranges and tokens are passed as structs by value, so their C#
 * layouts must match libclang's. InteropUnix implements it by forwarding each member to a
 * P/Invoke.
 */
using System;

namespace ClangSharp.Interop
{
    /// <summary>
    /// Cdecl makes the marshalled function pointer use the C calling convention libclang expects;
    /// the returned enum travels as its integer value.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(
        System.Runtime.InteropServices.CallingConvention.Cdecl)]
    internal delegate ClangSharp.Cursor.ChildVisitResult CursorVisitor(
        Cursor cursor, Cursor parent, IntPtr clientData);

    /// <summary>
    /// The libclang C functions this wrapper calls; one implementation per native library name.
    /// </summary>
    internal interface IInterop
    {
        nint clang_createIndex(int excludeDeclarationsFromPch, int displayDiagnostics);
        void clang_disposeIndex(nint index);
        /// <summary>
        /// A zero result means parsing failed; the TranslationUnit constructor throws in that case.
        /// </summary>
        nint clang_parseTranslationUnit(nint index, string sourceFilename,
            string[] commandLineArgs, int numCommandLineArgs,
            IntPtr unsavedFiles, uint numUnsavedFiles, uint options);
        nint clang_createTranslationUnit(nint index, string astFilename);
        void clang_disposeTranslationUnit(nint translationUnit);
        ClangString clang_getClangVersion();
        void clang_disposeString(ClangString str);
        void clang_toggleCrashRecovery(uint isEnabled);
        void clang_setUseExternalASTGeneration(nint index, int value);

        ClangString clang_getFileName(nint file);
        long clang_getFileTime(nint file);
        nint clang_getFile(nint translationUnit, string fileName);

        Cursor clang_getTranslationUnitCursor(nint translationUnit);
        /// <summary>
        /// clientData is handed back to every callback; Cursor.VisitChildren passes IntPtr.Zero and
        /// ignores it.
        /// </summary>
        uint clang_visitChildren(Cursor parent, CursorVisitor visitor, IntPtr clientData);
        ClangString clang_getCursorSpelling(Cursor cursor);
        SourceLocation clang_getCursorLocation(Cursor cursor);
        SourceRange clang_getCursorExtent(Cursor cursor);
        uint clang_isCursorDefinition(Cursor cursor);
        Type clang_getCursorType(Cursor cursor);
        Type clang_getCursorResultType(Cursor cursor);

        ClangString clang_getTypeSpelling(Type type);
        uint clang_equalTypes(Type first, Type second);

        SourceLocation clang_getRangeStart(SourceRange range);
        SourceLocation clang_getRangeEnd(SourceRange range);
        SourceRange clang_getRange(SourceLocation begin, SourceLocation end);
        SourceLocation clang_getLocationForOffset(nint translationUnit, nint file, uint offset);
        void clang_getExpansionLocation(SourceLocation location,
            out nint file, out uint line, out uint column, out uint offset);

        /// <summary>
        /// The tokens array belongs to libclang and must go back through clang_disposeTokens with
        /// the same count, as TranslationUnit.Tokenize does in its finally block.
        /// </summary>
        void clang_tokenize(nint translationUnit, SourceRange range,
            out IntPtr tokens, out uint numTokens);
        void clang_disposeTokens(nint translationUnit, IntPtr tokens, uint numTokens);
        ClangSharp.TokenKind clang_getTokenKind(Token token);
        SourceRange clang_getTokenExtent(nint translationUnit, Token token);
    }
}
