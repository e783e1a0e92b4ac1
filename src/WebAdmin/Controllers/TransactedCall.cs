/*
 * Adapts ExecuteServerTransactedCall.Run, whose callback returns nothing, to a function with a
 * result by capturing that result in a local variable.
 */
using Codice.CM.Server;

namespace WebAdmin.Controllers
{
    internal static class TransactedCall
    {
        internal static T Execute<T>(System.Func<T> function)
        {
            T output = default(T);

            ExecuteServerTransactedCall.Run(delegate()
            {
                output = function();
            });

            return output;
        }
    }
}
