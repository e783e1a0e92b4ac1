/*
 * Marks a tree child as a file, a directory or an Xlink, stored in one byte.
 */
namespace DatalayerFs.Serializers.Tree
{
    public enum ChildType : byte
    {
        File,
        Directory,
        Xlink
    }
}
