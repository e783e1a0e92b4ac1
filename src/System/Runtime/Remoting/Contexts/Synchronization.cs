/*
 * Declares an attribute whose constructor takes one boolean and keeps no state.
 */
using System;

namespace System.Runtime.Remoting.Contexts
{
    public class Synchronization : Attribute
    {
        public Synchronization(bool val)
        {
        }
    }
}
