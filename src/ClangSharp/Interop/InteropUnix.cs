/*
 * Implements IInterop by forwarding each call to a matching DllImport in the nested Native class,
 * all bound to the library name held in LIBCLANG. The static constructor registers ResolveLibClang
 * for the whole assembly, so when the runtime binds that name it tries the name as given, then
 * libclang.so.1, then versioned sonames from 21 down to 10, and keeps the first that loads. The
 * resolver is in place before any instance exists, and the subclasses Interop32 and Interop64
 * inherit all of this unchanged.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ClangSharp.Interop
{
    /// <summary>
    /// Calls libclang as installed by the system. Distributions ship it under a versioned name
    /// (for example libclang-14.so.1), so the plain name falls back to those.
    /// </summary>
    internal class InteropUnix : IInterop
    {
        /// <summary>
        /// Runs before the first InteropUnix or subclass instance is created, so the resolver is
        /// set before any Native method is bound. SetDllImportResolver may be called only once per
        /// assembly; a second registration throws InvalidOperationException.
        /// </summary>
        static InteropUnix()
        {
            NativeLibrary.SetDllImportResolver(typeof(InteropUnix).Assembly, ResolveLibClang);
        }

        /// <summary>
        /// Called by the runtime for DllImports in this assembly, with the name from the attribute.
        /// Returning a loaded handle makes the runtime use it; returning IntPtr.Zero lets the
        /// runtime fall back to its default probing.
        /// </summary>
        static IntPtr ResolveLibClang(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            // Names other than LIBCLANG are left to the runtime's own search, since this resolver
            // covers the whole assembly.
            if (libraryName != LIBCLANG)
                return IntPtr.Zero;

            IntPtr handle;
            // This overload applies the runtime's normal rules for the name, including the search
            // path from the attribute and the platform's usual prefix and suffix, so a plain
            // libclang.so or libclang.dll is found here.
            if (NativeLibrary.TryLoad(libraryName, assembly, searchPath, out handle))
                return handle;

            // The overload without an assembly hands the name straight to the OS loader, with no
            // prefix or suffix added, so the exact soname is tried.
            if (NativeLibrary.TryLoad("libclang.so.1", out handle))
                return handle;

            // Tries newest first, so when several versions are installed the highest between
            // FIRST_KNOWN_VERSION and LAST_KNOWN_VERSION wins; with 21 and 10 that is twelve
            // names, libclang-21.so.1 down to libclang-10.so.1.
            for (int version = LAST_KNOWN_VERSION; version >= FIRST_KNOWN_VERSION; version--)
            {
                // string.Format builds each name, e.g. version 17 gives libclang-17.so.1.
                if (NativeLibrary.TryLoad(string.Format("libclang-{0}.so.1", version), out handle))
                    return handle;
            }

            // Nothing matched; the runtime then probes by itself, and if that fails as well the
            // first call into Native throws DllNotFoundException.
            return IntPtr.Zero;
        }

        /// <summary>
        /// This and the members below pass their arguments straight to the matching Native
        /// declaration and return its result untouched; any marshalling happens at the Native
        /// boundary.
        /// </summary>
        public nint clang_createIndex(int excludeDeclarationsFromPch, int displayDiagnostics)
        {
            return Native.clang_createIndex(excludeDeclarationsFromPch, displayDiagnostics);
        }

        public void clang_disposeIndex(nint index)
        {
            Native.clang_disposeIndex(index);
        }

        /// <summary>
        /// libclang reads numCommandLineArgs entries from commandLineArgs and numUnsavedFiles
        /// entries from unsavedFiles, so each count must not exceed what its argument holds.
        /// </summary>
        public nint clang_parseTranslationUnit(nint index, string sourceFilename, string[] commandLineArgs, int numCommandLineArgs, IntPtr unsavedFiles, uint numUnsavedFiles, uint options)
        {
            return Native.clang_parseTranslationUnit(index, sourceFilename, commandLineArgs, numCommandLineArgs, unsavedFiles, numUnsavedFiles, options);
        }

        public nint clang_createTranslationUnit(nint index, string astFilename)
        {
            return Native.clang_createTranslationUnit(index, astFilename);
        }

        public void clang_disposeTranslationUnit(nint translationUnit)
        {
            Native.clang_disposeTranslationUnit(translationUnit);
        }

        public ClangString clang_getClangVersion()
        {
            return Native.clang_getClangVersion();
        }

        public void clang_disposeString(ClangString str)
        {
            Native.clang_disposeString(str);
        }

        public void clang_toggleCrashRecovery(uint isEnabled)
        {
            Native.clang_toggleCrashRecovery(isEnabled);
        }

        public void clang_setUseExternalASTGeneration(nint index, int value)
        {
            Native.clang_setUseExternalASTGeneration(index, value);
        }

        public ClangString clang_getFileName(nint file)
        {
            return Native.clang_getFileName(file);
        }

        public long clang_getFileTime(nint file)
        {
            return Native.clang_getFileTime(file);
        }

        public nint clang_getFile(nint translationUnit, string fileName)
        {
            return Native.clang_getFile(translationUnit, fileName);
        }

        public Cursor clang_getTranslationUnitCursor(nint translationUnit)
        {
            return Native.clang_getTranslationUnitCursor(translationUnit);
        }

        /// <summary>
        /// The visitor delegate is marshalled to a function pointer for this call; the caller must
        /// keep it reachable until the call returns, which Cursor.VisitChildren does with
        /// GC.KeepAlive.
        /// </summary>
        public uint clang_visitChildren(Cursor parent, CursorVisitor visitor, IntPtr clientData)
        {
            return Native.clang_visitChildren(parent, visitor, clientData);
        }

        public ClangString clang_getCursorSpelling(Cursor cursor)
        {
            return Native.clang_getCursorSpelling(cursor);
        }

        public SourceLocation clang_getCursorLocation(Cursor cursor)
        {
            return Native.clang_getCursorLocation(cursor);
        }

        public SourceRange clang_getCursorExtent(Cursor cursor)
        {
            return Native.clang_getCursorExtent(cursor);
        }

        public uint clang_isCursorDefinition(Cursor cursor)
        {
            return Native.clang_isCursorDefinition(cursor);
        }

        public Type clang_getCursorType(Cursor cursor)
        {
            return Native.clang_getCursorType(cursor);
        }

        public Type clang_getCursorResultType(Cursor cursor)
        {
            return Native.clang_getCursorResultType(cursor);
        }

        public ClangString clang_getTypeSpelling(Type type)
        {
            return Native.clang_getTypeSpelling(type);
        }

        public uint clang_equalTypes(Type first, Type second)
        {
            return Native.clang_equalTypes(first, second);
        }

        public SourceLocation clang_getRangeStart(SourceRange range)
        {
            return Native.clang_getRangeStart(range);
        }

        public SourceLocation clang_getRangeEnd(SourceRange range)
        {
            return Native.clang_getRangeEnd(range);
        }

        public SourceRange clang_getRange(SourceLocation begin, SourceLocation end)
        {
            return Native.clang_getRange(begin, end);
        }

        public SourceLocation clang_getLocationForOffset(nint translationUnit, nint file, uint offset)
        {
            return Native.clang_getLocationForOffset(translationUnit, file, offset);
        }

        /// <summary>
        /// The out values come back from libclang unchanged; the SourceLocation constructor casts
        /// the unsigned line, column and offset to int.
        /// </summary>
        public void clang_getExpansionLocation(SourceLocation location, out nint file, out uint line, out uint column, out uint offset)
        {
            Native.clang_getExpansionLocation(location, out file, out line, out column, out offset);
        }

        /// <summary>
        /// numTokens tells how many Token structs start at tokens; both must be handed unchanged to
        /// clang_disposeTokens.
        /// </summary>
        public void clang_tokenize(nint translationUnit, SourceRange range, out IntPtr tokens, out uint numTokens)
        {
            Native.clang_tokenize(translationUnit, range, out tokens, out numTokens);
        }

        public void clang_disposeTokens(nint translationUnit, IntPtr tokens, uint numTokens)
        {
            Native.clang_disposeTokens(translationUnit, tokens, numTokens);
        }

        public ClangSharp.TokenKind clang_getTokenKind(Token token)
        {
            return Native.clang_getTokenKind(token);
        }

        public SourceRange clang_getTokenExtent(nint translationUnit, Token token)
        {
            return Native.clang_getTokenExtent(translationUnit, token);
        }

        /// <summary>
        /// Private and static, so these declarations are reached only through the forwarding
        /// methods above; each is cdecl and bound to LIBCLANG, so its loading goes through
        /// ResolveLibClang.
        /// </summary>
        static class Native
        {
            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern nint clang_createIndex(int excludeDeclarationsFromPch, int displayDiagnostics);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void clang_disposeIndex(nint index);

            /// <summary>
            /// The file name is sent as a null-terminated UTF-8 string and the argument array as an
            /// array of pointers to null-terminated LPStr strings, built for the call and freed
            /// after it.
            /// </summary>
            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern nint clang_parseTranslationUnit(nint index, [MarshalAs(UnmanagedType.LPUTF8Str)] string sourceFilename, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] commandLineArgs, int numCommandLineArgs, IntPtr unsavedFiles, uint numUnsavedFiles, uint options);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern nint clang_createTranslationUnit(nint index, [MarshalAs(UnmanagedType.LPUTF8Str)] string astFilename);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void clang_disposeTranslationUnit(nint translationUnit);

            /// <summary>
            /// ClangString is returned by value, so its C# layout must match libclang's string
            /// struct; the memory it refers to is released with clang_disposeString.
            /// </summary>
            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern ClangString clang_getClangVersion();

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void clang_disposeString(ClangString str);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void clang_toggleCrashRecovery(uint isEnabled);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void clang_setUseExternalASTGeneration(nint index, int value);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern ClangString clang_getFileName(nint file);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern long clang_getFileTime(nint file);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern nint clang_getFile(nint translationUnit, [MarshalAs(UnmanagedType.LPUTF8Str)] string fileName);

            /// <summary>
            /// Cursor and the other structs cross by value, so the field order and sizes in
            /// Interop.Cursor must stay as libclang lays them out: kind, an int, three pointers.
            /// </summary>
            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Cursor clang_getTranslationUnitCursor(nint translationUnit);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern uint clang_visitChildren(Cursor parent, CursorVisitor visitor, IntPtr clientData);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern ClangString clang_getCursorSpelling(Cursor cursor);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern SourceLocation clang_getCursorLocation(Cursor cursor);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern SourceRange clang_getCursorExtent(Cursor cursor);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern uint clang_isCursorDefinition(Cursor cursor);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Type clang_getCursorType(Cursor cursor);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Type clang_getCursorResultType(Cursor cursor);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern ClangString clang_getTypeSpelling(Type type);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern uint clang_equalTypes(Type first, Type second);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern SourceLocation clang_getRangeStart(SourceRange range);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern SourceLocation clang_getRangeEnd(SourceRange range);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern SourceRange clang_getRange(SourceLocation begin, SourceLocation end);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern SourceLocation clang_getLocationForOffset(nint translationUnit, nint file, uint offset);

            /// <summary>
            /// The four out parameters are written by libclang; file is a handle the File wrapper
            /// keeps, and SourceLocation.IsValid treats 0 there as a location in no file.
            /// </summary>
            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void clang_getExpansionLocation(SourceLocation location, out nint file, out uint line, out uint column, out uint offset);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void clang_tokenize(nint translationUnit, SourceRange range, out IntPtr tokens, out uint numTokens);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void clang_disposeTokens(nint translationUnit, IntPtr tokens, uint numTokens);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern ClangSharp.TokenKind clang_getTokenKind(Token token);

            [DllImport(LIBCLANG, CallingConvention = CallingConvention.Cdecl)]
            internal static extern SourceRange clang_getTokenExtent(nint translationUnit, Token token);
        }

        /// <summary>
        /// Must equal the name in every DllImport above, since ResolveLibClang handles only this
        /// exact string.
        /// </summary>
        const string LIBCLANG = "libclang";
        /// <summary>
        /// Bounds of the versioned-soname loop; a libclang outside 10 to 21 is not tried by the
        /// loop.
        /// </summary>
        const int FIRST_KNOWN_VERSION = 10;
        const int LAST_KNOWN_VERSION = 21;
    }
}
