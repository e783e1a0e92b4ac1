/*
 * Reads changeset trees from cloud storage, either partial or complete and singly or in batches,
 * along with directory revision trees and existence checks; Close ends its use.
 */
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Cloud
{
    public interface ICloudTreeReader
    {
        void PrepareForBlockRead(int csetsToReadCount);

        TreeNode ReadPartialTree(long changeset);

        TreeNode ReadPartialTreeAsComplete(long changeset);

        TreeNode ReadCompleteTree(long changeset);

        /// <summary>
        /// Takes an array of changeset ids and returns an array of trees.
        /// </summary>
        TreeNode[] ReadCompleteTrees(long[] changesets);

        TreeNode ReadDirectoryRevisionTree(long revId, long revCsetId);

        bool ExistsTree(long changeset);

        void Close();
    }
}
