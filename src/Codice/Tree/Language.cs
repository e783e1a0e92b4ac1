/*
 * Enumerates source languages; Unknown and Invalid alias Unsupported, and CPP aliases CPlusPlus.
 */
namespace Codice.Tree
{
    public enum Language
    {
        Unsupported,
        CSharp,
        VB,
        Java,
        C,
        External,
        CPlusPlus,
        PHP,
        TEXT,
        Unknown = Unsupported,
        Invalid = Unsupported,
        CPP = CPlusPlus
    }
}
