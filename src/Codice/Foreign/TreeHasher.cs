/*
 * Computes Git IDs for a tree bottom-up. Each non-reference child blob is built from its disk file
 * and each subdirectory is processed recursively; only then is the parent tree built, because a
 * tree entry needs its children's SHAs. Every new ID is written back into its node with
 * UpdateRevision and appended to the caller's list, children before parents. When a PackBuilder
 * was given, the ID is also inserted into it. Reference nodes and links are left as they are and
 * keep their existing revisions.
 */
using System.Collections.Generic;

using LibGit2Sharp;

using Codice.LogWrapper;

namespace Codice.Foreign
{
    public class TreeHasher
    {
        public TreeHasher(BlobBuilder blobBuilder, TreeBuilder treeBuilder, PackBuilder packBuilder)
        {
            mPackBuilder = packBuilder;
            mBlobBuilder = blobBuilder;
            mTreeBuilder = treeBuilder;
        }

        internal void ProcessTree(TreeForeignNode tree)
        {
            ProcessTree(tree, new List<ObjectId>());
        }

        public void ProcessTree(TreeForeignNode tree, List<ObjectId> newShas)
        {
            CheckValidNode(tree);
            // A reference stands for an existing tree whose revision is reused, so nothing under
            // it is rebuilt.
            if (tree.IsReference)
                return;

            ProcessChildren(tree, newShas);

            // Built after the children, so each child's Revision already holds its new SHA.
            ObjectId sha = mTreeBuilder.Build(tree);
            newShas.Add(sha);

            // The pack builder is optional; without it the IDs are only collected in newShas.
            if (mPackBuilder != null)
            {
                mLog.DebugFormat("{0} - tree", sha.Sha);
                mPackBuilder.Insert(sha, null);
            }
            tree.UpdateRevision(sha.Sha); 
        }

        void ProcessChildren(TreeForeignNode tree, List<ObjectId> newShas)
        {
            if (tree.ChildrenCount == 0)
                return;

            foreach (TreeForeignNode child in tree.Children)
            {
                CheckValidNode(child);
                // Links keep their current revision, like references.
                if (child.IsReference || child.IsLink)
                    continue;

                if (!child.IsDirectory)
                {
                    // Any non-directory node is cast to TreeForeignBlob, so a non-directory node
                    // of another type throws here.
                    ObjectId childSha = ProcessBlob((TreeForeignBlob) child);
                    newShas.Add(childSha);
                }
                else
                {
                    ProcessTree(child, newShas);
                }
            }
        }

        ObjectId ProcessBlob(TreeForeignBlob blobNode)
        {
            ObjectId sha = mBlobBuilder.Build(blobNode.DiskPath, blobNode.Name);

            if (mPackBuilder != null)
            {
                mLog.DebugFormat("{0} - blob", sha.Sha);
                mPackBuilder.Insert(sha, null);
            }

            // Storing the SHA on the node lets the parent's tree entry use it.
            blobNode.UpdateRevision(sha.Sha);  

            return sha;
        }

        /// <summary>
        /// Only references must arrive with a revision. A reference without one throws, because
        /// nothing under it is rebuilt to supply it.
        /// </summary>
        void CheckValidNode(TreeForeignNode tree)
        {
            if (!tree.IsReference)
                return;

            if (!ForeignRevision.IsNullOrEmpty(tree.Revision))
                return;

            throw new ForeignSCMLocalizableException(
                "BISYNC_REFERENCE_WITHOUT_SHA");
        }

        static ILog mLog = LogManager.GetLogger("Git");

        BlobBuilder mBlobBuilder;
        TreeBuilder mTreeBuilder;

        PackBuilder mPackBuilder;
    }
}
