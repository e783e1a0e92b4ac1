/*
 * Declares two formatting calls, Format and FormatDocument, each taking and returning code as a
 * string.
 */
namespace Codice.CM.SemanticMerge
{
    public interface IFormatter
    {
        string Format(string code);

        string FormatDocument(string code);
    }
}
