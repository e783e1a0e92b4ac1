/*
 * Turns a Predicate into its SQL text form.
 */
namespace Codice.CM.Common
{
    public interface IQueryProvider
    {
        string ResolvePredicateToSqlForm(Predicate predicate);
    }
}
