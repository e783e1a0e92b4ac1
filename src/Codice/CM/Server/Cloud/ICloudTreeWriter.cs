/*
 * Writes changeset trees to cloud storage, either partial against a parent changeset or full, and
 * writes orphan directory revisions until Close is called.
 */
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Cloud
{
    public interface ICloudTreeWriter
    {
        void WritePartialTree(TreeNode tree, long changeset, long parent);

        void WriteFullTree(TreeNode tree, long changeset);

        void WriteOrphanDirectoryRevisions(long dirRevId, long treeChangeset);

        void Close();
    }
}
