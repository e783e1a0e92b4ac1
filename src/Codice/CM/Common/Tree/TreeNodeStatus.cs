/*
 * Byte-backed status of a tree node: normal, added, deleted, moved source, moved destination, or
 * copied.
 */
namespace Codice.CM.Common.Tree
{
    public enum TreeNodeStatus : byte
    {
        Normal,
        Added,
        Deleted,
        MovedSrc,
        MovedDst,
        Copied
    }
}
