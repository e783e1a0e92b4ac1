/*
 * Exposes GetObject, which ignores its type and URL and always returns null.
 */
using System;

namespace PlasticPipe.Remoting
{
    public static class RemotingActivator
    {
        public static object GetObject(
            Type type,
            string url)
        {
            return null;
        }
    }
}
