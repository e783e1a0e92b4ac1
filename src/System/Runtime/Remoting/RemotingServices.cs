/*
 * Marshal and Disconnect have empty bodies and return without touching the object passed in.
 */
using System;

namespace System.Runtime.Remoting
{
    public static class RemotingServices
    {
        public static void Marshal(MarshalByRefObject Obj, string URI)
        {
        }

        public static void Disconnect(MarshalByRefObject Obj)
        {
        }
    }
}
