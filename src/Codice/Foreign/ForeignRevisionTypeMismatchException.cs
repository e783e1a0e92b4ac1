/*
 * Signals a revision of the wrong type. Because it derives from InvalidCastException, handlers for
 * InvalidCastException also catch it.
 */
using System;

namespace Codice.Foreign
{
    public class ForeignRevisionTypeMismatchException : InvalidCastException
    {
        public ForeignRevisionTypeMismatchException()
            : base("A revision type mismatch has occurred")
        {
        }

        public ForeignRevisionTypeMismatchException(string message)
            : base(message)
        {
        }
    }
}
