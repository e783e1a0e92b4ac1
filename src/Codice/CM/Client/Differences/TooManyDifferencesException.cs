/*
 * Exception carrying the localized TooManyDifferences message, optionally wrapping the
 * OutOfMemoryException behind it. Its constructors are internal, so only this assembly creates it.
 */
using System;

namespace Codice.CM.Client.Differences
{
    public class TooManyDifferencesException : Exception
    {
        internal TooManyDifferencesException(System.OutOfMemoryException innerException)
            : base(DifferencesLocalization.GetString(
              DifferencesLocalization.Name.TooManyDifferences), innerException) { }

        internal TooManyDifferencesException()
            : base(DifferencesLocalization.GetString(
              DifferencesLocalization.Name.TooManyDifferences)) { }
    }
}
