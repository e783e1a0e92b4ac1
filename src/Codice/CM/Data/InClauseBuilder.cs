/*
 * Builds comma-separated literal lists for SQL IN clauses and decides whether a list is short
 * enough to use one.
 */
using System.Collections.Generic;
using System.Text;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    internal static class InClauseBuilder
    {
        internal static bool UseInClause(
            int inClauseLimit,
            int numElements)
        {
            // The limit is inclusive: 1000 elements with a limit of 1000 gives true.
            return numElements <= inClauseLimit;
        }

        internal static string GetInClause(
            ICollection<long> ids)
        {
            // Example: {3, 7} gives "3,7". At least one id is needed, because with none Remove
            // gets a start index of -1 and throws.
            StringBuilder builder = new StringBuilder();
            foreach(long id in ids)
            {
                builder.Append(id).Append(',');
            }
            // Remove last ','
            builder.Remove(builder.Length - 1, 1);
            return builder.ToString();
        }

        internal static object GetInClause(
            ICollection<string> names)
        {
            StringBuilder builder = new StringBuilder();
            foreach (string name in names)
            {
                // Single quotes are doubled, so O'Neil becomes 'O''Neil'; a null name becomes ''.
                builder.AppendFormat("'{0}',",
                    name == null ? null : name.Replace("'", "''"));
            }
            // Remove last ','
            builder.Remove(builder.Length - 1, 1);
            return builder.ToString();
        }
    }
}
