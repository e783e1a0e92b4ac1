/*
 * Serializes a tree node's direct children into a Git tree object and stores it through
 * MemoryObjectBuilder. Each entry is the mode in ASCII, a space, the name in UTF-8, a NUL, and the
 * child's 20-byte SHA. Entries are written in the order SortChildren leaves them. Child revisions
 * must already be full 40-character SHAs, which TreeHasher ensures by building children first. All
 * entries must fit in the single reused 4MB buffer.
 */
using System.Text;
using System.IO;

using LibGit2Sharp;

using Codice.CM.Common.Serialization;

namespace Codice.Foreign
{
    public class TreeBuilder
    {
        public TreeBuilder(MemoryObjectBuilder objBuilder)
        {
            mBuilder = objBuilder;
        }

        public ObjectId Build(TreeForeignNode tree)
        {
            int length;
            byte[] data = GetData(tree, out length);
            // Only the first length bytes of data are content; the rest of the shared buffer is
            // ignored.
            return mBuilder.WriteObject(GitObjectType.Tree, data, length);
        }

        byte[] GetData(TreeForeignNode tree, out int length)
        {
            length = 0;
            // A node with no children gives zero-length content, stored as an empty tree whose
            // header is "tree 0" plus a NUL.
            if (tree.ChildrenCount == 0)
                return new byte[0];

            //Due EmptyObjects, maybe the filesize in bytes is smaller than the dataBuffer
            MemoryStream stream = new MemoryStream(mBuffer);
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream, Encoding.ASCII);

            // Entry order changes the tree bytes and so its SHA, which is why children are sorted
            // before writing.
            tree.SortChildren();

            foreach (TreeForeignNode child in tree.Children)
            {
                // Example: a directory child "src" yields "40000 src", a NUL, and then the 20 SHA
                // bytes.
                string prefix = string.Format("{0} ", GetMode(child.Type), child.Name);
                writer.WriteBytes(Encoding.ASCII.GetBytes(prefix));
                string name = string.Format("{0}\0", child.Name);
                writer.WriteBytes(Encoding.UTF8.GetBytes(name));
                // BytesConverter returns its shared array, so it is written out at once, before
                // the next child overwrites it.
                byte[] sha = mConverter.GetBytesFromSha(child.Revision);
                writer.WriteBytes(sha, 0, sha.Length);
            }

            length = writer.GetWrittenBytes();
            return mBuffer;
        }

        string GetMode(TreeForeignNode.Mode mode)
        {
            switch(mode)
            {
                case TreeForeignNode.Mode.Directory:
                    // Tree entries use the five-character directory mode without the leading zero.
                    return GitFsProtections.DIRECTORY_REDUCED;

                case TreeForeignNode.Mode.Link:
                    return GitFsProtections.LINK;

                case TreeForeignNode.Mode.Symlink:
                    return GitFsProtections.SYMLINK;

                case TreeForeignNode.Mode.ExecutableFile:
                    return GitFsProtections.EXECUTABLE_FILE;

                case TreeForeignNode.Mode.NonExecutableFile:
                    return GitFsProtections.NON_EXECUTABLE_FILE;

                case TreeForeignNode.Mode.NonExecutableGroupWritableFile:
                    return GitFsProtections.NON_EXECUTABLE_GROUP_WRITABLE_FILE;

                // Modes not listed here are rejected.
                default:
                    throw new ForeignSCMLocalizableException(
                        "BISYNC_INVALID_NODE_TYPE");
            }
        }

        MemoryObjectBuilder mBuilder;
        BytesConverter mConverter = new BytesConverter();
        byte[] mBuffer = new byte[4 * 1024 * 1024];
    }
}
