/*
 * Writes a new changeset's partial tree to cloud storage during checkin. CreateEmptyPartialTree
 * writes a tree holding only a reference to the root revision. CreatePartialTree builds the tree
 * from the checkin result's new children, new revisions and copy information, checks it for
 * duplicated items when the changes need it, then writes it. Both go through
 * WriteCloudPartialTree, which writes within the current call's transaction.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Data;
using Codice.CM.Server.Cloud;
using Codice.LogWrapper;

namespace Codice.CM.Server.Checkin.Cloud
{
    internal static class CheckinCloudPartialTreeCreator
    {
        internal static void CreateEmptyPartialTree(
            RepId repId,
            long parentCset,
            long newCsetId,
            long rootRevId)
        {
            long startTicks = Environment.TickCount;

            // The root is a directory reference with an empty name pointing at rootRevId, and no
            // children are attached.
            Codice.CM.Common.Tree.TreeNode partialTree = new ReferenceTreeNode(
                string.Empty,
                rootRevId,
                EnumRevisionType.enDirectory);

            WriteCloudPartialTree(
                repId,
                parentCset,
                newCsetId,
                partialTree);

            mLog.InfoFormat("Checkin - Create empty partial tree: {0} ms",
                Environment.TickCount - startTicks);
        }

        internal static void CreatePartialTree(
            RepId repId,
            long parentCset,
            TreeChangedNode changedTree,
            CheckinTreeResult ciResult,
            Codice.CM.Common.Tree.TreeNode parentTree,
            long rootRevId)
        {
            long startTicks = Environment.TickCount;

            Codice.CM.Common.Tree.TreeNode partialTree =
                CloudPartialTreeBuilder.Build(
                    rootRevId,
                    ciResult.ChildrenItems,
                    ciResult.RevisionInfos,
                    CheckinCloudCopiedCalculator.Build(changedTree, ciResult.ResultTree,
                        parentTree, ciResult.CreatedChangesetId));

            // The duplicate scan walks the whole partial tree, so it runs only when the changed
            // tree has an added, copied or moved-destination node below its root.
            if (DuplicatedInPartialTreeChecker.IsDuplicatedCheckNeeded(changedTree))
            {
                // This throws before WriteCloudPartialTree is reached, so a tree with a duplicated
                // item is not written.
                DuplicatedInPartialTreeChecker.CheckDuplicatedInPartialTree(partialTree);
            }

            WriteCloudPartialTree(
                repId,
                parentCset,
                ciResult.CreatedChangesetId,
                partialTree);

            mLog.InfoFormat("Checkin - Create partial tree: {0} ms " +
                "(new children: {1}, new revisions: {2})",
                Environment.TickCount - startTicks,
                ciResult.ChildrenItems.Count,
                ciResult.RevisionInfos.Count);
        }

        static void WriteCloudPartialTree(
            RepId repId,
            long parentCset,
            long csetId,
            Codice.CM.Common.Tree.TreeNode partialTree)
        {
            ICloudSeidResolver cloudSeidResolver = null;
            ICloudTreeWriter treeWriter = null;

            // Both resources are created inside the try, so whichever one was opened is closed in
            // finally even if the other's creation or the write throws. The null checks cover
            // failures that happen before assignment.
            try
            {
                cloudSeidResolver = Datalayer.CreateSeidIdResolver(repId);

                treeWriter = CloudTreeOperations.GetTreeWriter(repId,
                    CmCallContext.Current.GetCurrentTransaction(),
                    cloudSeidResolver);

                treeWriter.WritePartialTree(partialTree, csetId, parentCset);
            }
            finally
            {
                if (cloudSeidResolver != null)
                    cloudSeidResolver.CloseDatabaseConnection();

                if (treeWriter != null)
                    treeWriter.Close();
            }
        }

        static ILog mLog = LogManager.GetLogger("Azure");
    }
}
