using System;
using Codice.CM.Common;

namespace Codice.CM.Common
{
    /// <summary>
    /// Get and Set call contexts coherently in the current managed thread
    /// </summary>
    internal static class CurrentThreadCC
    {
        /// <summary>
        /// The current call context, uses static threads
        /// </summary>
        [ThreadStatic]
        private static CmCallContext mInstance;

        /// <summary>
        /// Gets the call context
        /// </summary>
        /// <returns></returns>
        internal static CmCallContext Get()
        {
            // Null on a thread where no context was set; each thread sees only its own value.
            return mInstance;
        }

        /// <summary>
        /// Sets the call context
        /// </summary>
        /// <param name="context"></param>
        internal static void Set(CmCallContext context)
        {
            // Affects only the current thread; pool threads keep the value until it is reset.
            mInstance = context;
        }
    }
}
