/*
 * Owns a native libclang index and creates translation units from it, either by loading a saved
 * AST file or by parsing a source file with command-line arguments. The native handle is created
 * in the constructor and released by Dispose or, if Dispose is not called, by the finalizer.
 * Parsing always asks for a detailed preprocessing record and skips function bodies.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using ClangSharp.Interop;

namespace ClangSharp
{
    public class Index : IDisposable
    {
        internal readonly nint Native;

        /// <summary>
        /// The defaults exclude declarations from precompiled headers and turn off diagnostic
        /// printing.
        /// </summary>
        public Index() : this(true, false) { }

        public Index(bool excludeDeclarationsFromPch, bool displayDiagnostics)
        {
            Native = InteropResolver.GetInterop().clang_createIndex(excludeDeclarationsFromPch ? 1 : 0,
                displayDiagnostics ? 1 : 0);
        }

        public void Dispose()
        {
            InteropResolver.GetInterop().clang_disposeIndex(Native);
            // Suppressing finalization stops the finalizer from disposing the same handle a second
            // time.
            GC.SuppressFinalize(this);
        }

        ~Index()
        {
            if (Native == IntPtr.Zero)
            { return; }
            InteropResolver.GetInterop().clang_disposeIndex(Native);
        }

        public bool ExternalAstGeneration
        {
            set { InteropResolver.GetInterop().clang_setUseExternalASTGeneration(Native, value ? 1 : 0); }
        }

        public TranslationUnit CreateTranslationUnitFromAst(string astFilename)
        {
            return new TranslationUnit(astFilename,
                InteropResolver.GetInterop().clang_createTranslationUnit(Native, astFilename));
        }

        public TranslationUnit CreateTranslationUnit(string filename, Options[] clangArgs)
        {
            // Each option's enum name becomes a flag by adding a leading dash and turning
            // underscores into dashes, so a member named fno_rtti would become -fno-rtti.
            var cargs = clangArgs.Select(arg => "-" + arg.ToString().Replace("_", "-")).ToArray();
            return CreateTranslationUnit(filename, cargs);
        }

        public TranslationUnit CreateTranslationUnit(string filename, string[] clangArgs)
        {
            if (!System.IO.File.Exists(filename))
            { throw new FileNotFoundException("Couldn't find input file.", filename); }
            // A null argument list becomes an empty array so that its Length can be passed to the
            // native call.
            clangArgs = clangArgs ?? new string[0];
            // No unsaved files are supplied, and the flags combine 0x01 and 0x40 into 0x41.
            return new TranslationUnit(filename,
                InteropResolver.GetInterop().clang_parseTranslationUnit(Native, filename, clangArgs, clangArgs.Length,
                    IntPtr.Zero, 0, (uint)CXTranslationUnit_Flags.CXTranslationUnit_DetailedPreprocessingRecord | (uint)CXTranslationUnit_Flags.CXTranslationUnit_SkipFunctionBodies));
        }

        private enum CXTranslationUnit_Flags
        {
            CXTranslationUnit_None = 0x0,
            CXTranslationUnit_DetailedPreprocessingRecord = 0x01,
            CXTranslationUnit_Incomplete = 0x02,
            CXTranslationUnit_PrecompiledPreamble = 0x04,
            CXTranslationUnit_CacheCompletionResults = 0x08,
            CXTranslationUnit_ForSerialization = 0x10,
            CXTranslationUnit_CXXChainedPCH = 0x20,
            CXTranslationUnit_SkipFunctionBodies = 0x40,
            CXTranslationUnit_IncludeBriefCommentsInCodeCompletion = 0x80
        }
    }
}
