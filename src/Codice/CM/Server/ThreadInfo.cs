/*
 * Returns the caller's managed thread id, widened to long.
 */
using System;

namespace Codice.CM.Server
{
    public class ThreadInfo
    {
        public static long GetCurrentThreadId()
        {
            return System.Environment.CurrentManagedThreadId;
        }
    }
}
