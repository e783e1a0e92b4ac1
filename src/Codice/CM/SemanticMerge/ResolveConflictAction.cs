/*
 * Conflict actions are stored in a byte with explicit values 0 to 7, so reordering the members
 * keeps each one's number.
 */
namespace Codice.CM.SemanticMerge
{
    public enum ResolveConflictAction : byte
    {
        KeepDestination = 0,
        KeepSource = 1,
        KeepBoth = 2,
        Rename = 3,
        Merge = 4,
        TwoWayMerge = 5,
        ChangePosition = 6,
        AutoMerge = 7,
    }
}
