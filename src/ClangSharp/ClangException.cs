/*
 * Exception for libclang failures; the default message is fixed, and the overload with args builds
 * its message with string.Format.
 */
using System;

namespace ClangSharp
{
    public class ClangException : Exception
    {
        public ClangException() : base("An error occurred in libclang") { }

        public ClangException(string message) : base(message) { }

        public ClangException(string message, params object[] args) : base(string.Format(message, args)) { }
    }
}
