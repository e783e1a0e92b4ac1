/*
 * Delegate type that takes one string and returns another.
 */
namespace Codice.CM.Data
{
    public delegate string EscapeString(string text);
}
