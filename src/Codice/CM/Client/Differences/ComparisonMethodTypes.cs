/*
 * Options for how a diff treats line endings and whitespace; TextComparison equals NotIgnore, and
 * IgnoreIndentationChanges equals IgnoreWhiteSpaces.
 */
namespace Codice.CM.Client.Differences
{
    public enum ComparisonMethodTypes
    {
        IgnoreEol,
        IgnoreWhiteSpaces,
        IgnoreEolWhiteSpaces,
        NotIgnore,
        TextComparison = NotIgnore,
        IgnoreIndentationChanges = IgnoreWhiteSpaces
    }
}
