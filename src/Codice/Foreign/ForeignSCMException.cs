/*
 * Defines the root exception for errors from another system, plus a localizable variant and an
 * invalid-credentials variant.
 */
using System;

namespace Codice.Foreign
{
    public class ForeignSCMException : System.Exception
    {
        public ForeignSCMException(string message) :
        base(message)
        {
        }
    }

    // localize key
    public class ForeignSCMLocalizableException : ForeignSCMException
    {
        public string[] Arguments;

        /// <summary>
        /// The key becomes the exception's Message, and the format arguments are kept separately in
        /// Arguments.
        /// </summary>
        public ForeignSCMLocalizableException(string key, params string[] args)
            : base(key)
        {
            Arguments = args;
        }
    }

    public class ForeignSCMInvalidCredentialsException : ForeignSCMException
    {
        /// <summary>
        /// With a null message, Exception falls back to its generic default text.
        /// </summary>
        public ForeignSCMInvalidCredentialsException()
            : base(null)
        {
        }

        public ForeignSCMInvalidCredentialsException(string message)
            : base(message)
        {
        }
    }
}
