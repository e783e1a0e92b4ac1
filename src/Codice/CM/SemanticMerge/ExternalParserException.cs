/*
 * Exception for external parser and descriptor failures; only this assembly can construct it.
 */
using System;

namespace Codice.CM.SemanticMerge
{
    public class ExternalParserException : Exception
    {
        internal ExternalParserException(string message) : base(message)
        {
        }
    }
}
