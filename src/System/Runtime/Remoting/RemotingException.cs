/*
 * Declares an exception type whose constructor accepts a message string and stores nothing.
 */
using System;

namespace System.Runtime.Remoting
{
    public class RemotingException : Exception
    {
        public RemotingException(string message)
        {
        }
    }
}
