/*
 * Wraps a native libclang file handle and reads the file's name and modification time through the
 * interop layer on every access. Equality, inequality and hashing all go by the native handle, so
 * two wrappers around the same handle compare equal.
 */
using System;

using ClangSharp.Interop;

namespace ClangSharp
{
    public class File
    {
        internal nint Native { get; }

        internal File(nint native)
        {
            Native = native;
        }

        public string Name
        {
            // A null native name comes back as an empty string, so ToString also yields empty text
            // rather than null.
            get { return InteropResolver.GetInterop().clang_getFileName(Native).ManagedString ?? string.Empty; }
        }

        public DateTime Time
        {
            get
            {
                // The native time is a count of seconds since the Unix epoch in UTC; for example,
                // 86400 gives a time one day after the epoch.
                var start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                return start.AddSeconds(InteropResolver.GetInterop().clang_getFileTime(Native));
            }
        }

        public override string ToString()
        {
            return Name;
        }

        public static bool operator ==(File first, File second)
        {
            // A null operand is equal only to another null; otherwise the native handles are compared.
            if (ReferenceEquals(first, null) || ReferenceEquals(second, null))
            {
                return ReferenceEquals(first, second);
            }
            return first.Native == second.Native;
        }

        public static bool operator !=(File first, File second)
        {
            return !(first == second);
        }

        public override int GetHashCode()
        {
            return Native.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return Native.Equals(((File)obj).Native);
        }
    }
}
