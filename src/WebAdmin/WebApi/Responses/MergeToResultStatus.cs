/*
 * Byte-sized outcome of a merge-to operation, with OK first as value zero.
 */
namespace WebAdmin.WebApi.Responses
{
    public enum MergeToResultStatus : byte
    {
        OK,
        AncestorNotFound,
        MergeNotNeeded,
        Conflicts,
        DestinationChanges,
        Error,
        MultipleHeads,
    }
}
