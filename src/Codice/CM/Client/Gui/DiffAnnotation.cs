/*
 * Byte-backed marker of where a line changed: outside a diff, inside a diff, or during merge
 * resolution.
 */
namespace Codice.CM.Client.Gui
{
    public enum DiffAnnotation : byte
    {
        ChangedOutsideDiff,
        ChangedInsideDiff,
        ChangedDuringMergeResolution,
    }
}
