/*
 * Upper-cases the locking operation's enum name and appends "_OPERATION_NAME" to form the key
 * whose localized text is returned.
 */
using System;
using System.Runtime.CompilerServices;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree.Filter;

namespace Codice.CM.Common
{
    public static class LockingOperationName
    {
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static string Get(LockingOperationType operation)
        {
            string keyOpName = operation.ToString().ToUpperInvariant() + "_OPERATION_NAME";
            return Codice.CM.Common.Localization.GetString(keyOpName);
        }
    }
}
