/*
 * Exposes process-wide libclang settings: a write-only crash recovery switch, passed to the native
 * call as 1 or 0, and the version string, which is fetched on first read and then cached in
 * _version.
 */
using System;
using System.Runtime.CompilerServices;
using ClangSharp.Interop;

namespace ClangSharp
{
    public static class Clang
    {
        public static bool CrashRecovery
        {
            set { InteropResolver.GetInterop().clang_toggleCrashRecovery(value ? 1U : 0U); }
        }

        static string _version;

        public static string Version
        {
            get { return _version ?? (_version = InteropResolver.GetInterop().clang_getClangVersion().ManagedString); }
        }
    }
}
