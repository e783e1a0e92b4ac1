/*
 * Byte-sized kind of source that a merge-to request names.
 */
namespace WebAdmin.WebApi.Requests
{
    public enum MergeToSourceType : byte
    {
        Branch,
        Shelve,
        Label,
        Changeset
    }
}
