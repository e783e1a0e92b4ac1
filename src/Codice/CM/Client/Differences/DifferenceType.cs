/*
 * Three kinds of difference: added, removed or replaced, numbered 0 to 2.
 */
namespace Codice.CM.Client.Differences
{
    public enum DifferenceType
    {
        Added,
        Removed,
        Replaced
    }
}
