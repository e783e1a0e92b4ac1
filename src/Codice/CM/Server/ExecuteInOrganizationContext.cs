/*
 * Runs a delegate under a fresh call context bound to the given organization, then puts back
 * whatever context was current before, even when the delegate throws. Both overloads follow the
 * same order of save, replace, run and restore; the generic one also returns the operation's
 * result.
 */
using System;

using Codice.CM.Common;

namespace Codice.CM.Server
{
    internal static class ExecuteInOrganizationContext
    {
        internal static void Execute(string organization, Action action)
        {
            CmCallContext previousContext = CmCallContext.Current.Get();

            try
            {
                // The organization is set only after the new context is installed, so it applies
                // to the fresh context and not to the caller's.
                CmCallContext.Current.Set(CmCallContext.Create());
                CmCallContext.Current.SetOrganization(organization);

                action();
            }
            finally
            {
                CmCallContext.Current.Set(previousContext);
            }
        }

        internal static T Execute<T>(string organization, Func<T> operation)
        {
            CmCallContext previousContext = CmCallContext.Current.Get();

            try
            {
                CmCallContext.Current.Set(CmCallContext.Create());
                CmCallContext.Current.SetOrganization(organization);

                return operation();
            }
            finally
            {
                CmCallContext.Current.Set(previousContext);
            }
        }
    }
}
