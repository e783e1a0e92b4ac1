/*
 * Byte-backed choice between no in-line difference, by-word calculation and by-character
 * calculation.
 */
namespace Codice.CM.Client.Differences
{
    public enum EnumDifferenceInsideLineCalculationMode : byte
    {
        None,
        ByWords,
        ByChars
    }
}
