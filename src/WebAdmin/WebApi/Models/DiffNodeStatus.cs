/*
 * Byte-sized status of a diff node, with explicit values zero to three.
 */
namespace WebAdmin.WebApi.Models
{
    public enum DiffNodeStatus : byte
    {
        Added = 0,
        Deleted = 1,
        Moved = 2,
        Changed = 3
    }
}
