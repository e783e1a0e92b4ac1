using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// It applies to a working tree the changes resulted from a merge calculation
    /// </summary>
    internal class ChangedTreeApplier
    {
        /// <summary>
        /// It prepares everything to apply the merge results
        /// </summary>
        /// <param name="treeOperations">tree manipulation operations</param>
        /// <param name="bApplyCoOnRevision">Indicates if the resulting tree is calculated pointing to revisions or checkouts</param>
        internal ChangedTreeApplier(
            TreeOperations treeOperations, bool bApplyCoOnRevision)
        {
            mTreeOperations = treeOperations;
            mbApplyCoOnRevision = bApplyCoOnRevision;
        }

        /// <summary>
        /// It applies over a tree the changes resulted from a merge calculation
        /// </summary>
        /// <param name="result">tree to modify, on the end result will contain the merge results</param>
        /// <param name="changed">tree with the changes that the merge results provides</param>
        /// <returns>
        /// the result tree parameter is a normal tree node and not a changed tree node and cannot
        /// be reused, because of that this operation returns a list with the nodes that were modified
        /// or created due to the application of the changes.
        /// Discovering whether a directory has new files is a difficult task, because to do so it would be
        /// needed to descend the structure from the bottom until one node says that it has been modified.
        /// As an alternative, if a directory receives a new element, it will be included in the list of
        /// modified elements that this method will return, and from that list they will be inserted into
        /// the workspace info
        /// </returns>
        internal List<TreeNode> ApplyChanges(TreeNode result, TreeChangedNode changed)
        {
            ResetStructureChanges();
            mChangedNodes = new List<TreeNode>();
            DoApplyChanges(result, changed);
            return mChangedNodes;
        }

        /// <summary>
        /// Returns if the apply changes modifies the structure of the workspace.
        /// Modifying the structure involves calling the server twice for a single apply
        /// changes operations
        /// </summary>
        internal bool HasAppliedStructureChanges()
        {
            return mbHasStructureChanges;
        }

        /// <summary>
        /// Applies one level of changes to the result node and recurses through the child
        /// processors. The node protection and checkout state are set first, so they apply even
        /// when the changed node has no children.
        /// </summary>
        void DoApplyChanges(TreeNode result, TreeChangedNode changed)
        {
            AssignFsProt(result, changed);

            if (changed.CheckedOut)
                CheckoutRevision(result);

            if (!changed.HasChildren)
                return;

            // Deletes and moved sources must run before adds and moved destinations. Otherwise a
            // moved destination could be added next to the node it replaces, and a delete could
            // miss its match.
            ProcessMoveSrcAndDeletes(result, changed);
            ProcessAddedCopiedMovedDstNormalAndXlink(result, changed);
        }

        void CheckoutRevision(TreeNode result)
        {
            // Only applies when the tree is built against revisions. In checkout mode the result
            // already reflects checkouts.
            if (!mbApplyCoOnRevision)
                return;

            if (result.RevInfo == null || result.RevInfo.CheckedOut)
                return;

            // The revision info is cloned so the shared revision object is not changed. Only the
            // result node's copy gets the checkout flag.
            Common.RevisionInfo revInfo = Common.RevisionInfoCloner.CloneRevision(result.RevInfo);
            revInfo.CheckedOut = true;
            result.UpdateRevisionInfo(revInfo);
        }

        void ProcessMoveSrcAndDeletes(TreeNode result, TreeChangedNode changed)
        {
            //   WARN:
            //   Changed order to process the childs.
            //   It's needed to process first the movedsrc nodes and the deleted nodes,
            //   because when applying changes, it could happen the following:
            //   a moved node coming from an added node in a subtree that isn't
            //   checked out, for example:
            //   A created dir1
            //   B modified dir1
            //   in this case, the getChanges will return a changed node that has a
            //   deleted node and a movedsrc node. if the deleted node is processed
            //   first it'll fail because the match won't be found on deleting but on
            //   the movedsrc node
            //   Sample: /trunk/src/test.

            foreach (TreeChangedNode changedChild in changed.Children)
            {
                // Deleted is tested before MovedSrc, so a node flagged as both is handled as a
                // delete.
                if (changedChild.Deleted)
                {
                    MarkStructureChanges();
                    ProcessDelete(result, changedChild);
                    continue;
                }

                if (changedChild.MovedSrc)
                {
                    MarkStructureChanges();
                    ProcessMoveSrc(result, (TreeMovedNode)changedChild);
                }
            }
        }

        void ProcessAddedCopiedMovedDstNormalAndXlink(TreeNode result, TreeChangedNode changed)
        {
            foreach (TreeChangedNode changedChild in changed.Children)
            {
                if (changedChild.Added || changedChild.Copied)
                {
                    MarkStructureChanges();
                    ProcessAddedCopied(result, changedChild);
                    continue;
                }

                if (changedChild.MovedDst)
                {
                    MarkStructureChanges();
                    ProcessMovedDst(result, (TreeMovedNode)changedChild);
                    continue;
                }

                if (changedChild.Normal)
                {
                    ProcessNormal(result, changedChild, false);
                }
            }
        }

        /// <summary>
        /// Walks a subtree that has already been removed. Moved sources go first so their result
        /// nodes pick up the old children. Normal and deleted children only update the detached
        /// copy, so nothing is added to the changed list.
        /// </summary>
        void ProcessMoveSrcAndNormalOnDelete(TreeNode result, TreeChangedNode changed)
        {
            foreach (TreeChangedNode changedChild in changed.Children)
            {
                if (changedChild.MovedSrc)
                {
                    ProcessMoveSrc(result, (TreeMovedNode)changedChild);
                    continue;
                }

                if (changedChild.Normal)
                {
                    ProcessNormal(result, changedChild, true);
                    continue;
                }

                if (changedChild.Deleted)
                {
                    ProcessDelete(result, changedChild);
                }
            }
        }

        void ProcessMoveSrc(TreeNode result, TreeMovedNode changedChild)
        {
            // A moved node without its counterpart reference cannot be resolved, so this asserts
            // before any tree edit.
            CheckMoveReference(changedChild);

            bool bRemove = true;
            TreeNode resultNode = changedChild.GetResultNode();

            // No result node yet means the destination has not been seen. The node is built from
            // the source here and kept on the move pair, so the destination side can reuse it.
            if (resultNode == null)
            {
                resultNode = mTreeOperations.BuildResultNode(result, changedChild);

                // set the original source on the add node. this is needed to insert
                // keep tracking about the moves on the wk since that resultNode
                // will bring the original node
                changedChild.SetResultNode(resultNode);
            }
            else
            {
                // The search is by item id and only among the direct children, because the source
                // sits under this parent.
                TreeNode currentMatch = mTreeOperations.FindNode(result,
                    changedChild.RevInfo.ItemId, false);

                if (currentMatch == null)
                {
                    // The source is no longer in the result tree, for example because an earlier
                    // delete removed it. There is nothing to remove, so the children come from the
                    // node to process instead.
                    bRemove = false;

                    currentMatch = changedChild.GetNodeToProcess();
                }

                // If the node already exists then this is a moved node coming from a
                // addedsubtree so in this case we need to take into account the
                // children. If the node doesn't already exist, the child loop
                // will add the result node when going through the kids
                TreeNodeServer.SetChildren(resultNode, currentMatch, true);
            }

            if (bRemove)
                mTreeOperations.RemoveChild(result, changedChild.RevInfo.ItemId);

            // The recursion uses the counterpart node, which carries this move's nested changes.
            DoApplyChanges(resultNode, changedChild.GetNodeToProcess());
        }

        void ProcessDelete(TreeNode result, TreeChangedNode changedChild)
        {
            // Removal happens even when the deleted node has children. Those children are then
            // processed against the detached copy only.
            TreeNode deleted = mTreeOperations.RemoveChild(result, changedChild.ItemId);

            if (!changedChild.HasChildren)
                return;

            // The detached node is converted to a changed node so its children can be rewritten in
            // place.
            deleted = mTreeOperations.BuildChangedNode(deleted);

            // When computing the delete of an already deleted node it can happen that the
            // child is a normal node (it can have changes on some of it childs) or a moved
            // src (the basic way of moving, copying a tree from an existing to a deleted one)
            // i.e.:
            // dir1 -> /dir1 -> src.txt
            //              -> dir2 -> i.txt
            // dir1 -> /dir1 -> dir2 -> normal, remainder
            // only the mergeTree is needed to process the parentmoved/copied cases, since
            // no physical change will be applied (only change the node reference).

            ProcessMoveSrcAndNormalOnDelete(deleted, changedChild);
        }

        void ProcessAddedCopied(TreeNode result, TreeChangedNode changedChild)
        {
            // Every added or copied node goes into the returned list, because the caller cannot
            // find new elements by walking the result tree.
            TreeNode added = mTreeOperations.AddNewNode(result, changedChild);

            mChangedNodes.Add(added);

            DoApplyChanges(added, changedChild);
        }

        void ProcessMovedDst(TreeNode result, TreeMovedNode changedChild)
        {
            CheckMoveReference(changedChild);

            // A non-null result node means the source side ran first, as the processing order
            // ensures. That node is reused and renamed, so the moved item keeps its identity and
            // children.
            TreeNode added = changedChild.GetResultNode();
            if (added == null)
            {
                added = mTreeOperations.BuildChangedNode(changedChild);
                changedChild.SetResultNode(added);
            }
            else
            {
                added.Name = changedChild.Name;
                added.UpdateRevisionInfo(changedChild.RevInfo);
            }

            if (changedChild.CheckedOut)
                mTreeOperations.CheckoutNode(added);

            mChangedNodes.Add(added);

            // The add goes at the destination parent. A source-side removal has already taken the
            // old entry out.
            mTreeOperations.AddChild(result, added);
        }

        void ProcessNormal(TreeNode result, TreeChangedNode changedChild, bool bProcessOnDelete)
        {
            // A plain normal node with no checkout, children or xlink changes nothing, so it is
            // skipped and not reported.
            if (!changedChild.CheckedOut && !changedChild.HasChildren &&
                !changedChild.Xlinked)
                return;

            TreeNode newNode = BuildResultNodeForNormal(result, changedChild, mTreeOperations);

            // On a deleted subtree the parent is already detached, so the child is neither
            // replaced nor reported.
            if (!bProcessOnDelete)
            {
                mChangedNodes.Add(newNode);
                TreeNodeServer.ReplaceChildByItemId(result, newNode, changedChild.ItemId);
            }

            DoApplyChanges(newNode, changedChild);
        }

        static TreeNode BuildResultNodeForNormal(
            TreeNode parent, TreeChangedNode changedChild, TreeOperations treeOperations)
        {
            if (!changedChild.Xlinked)
                return treeOperations.BuildResultNode(parent, changedChild);

            // The original xlink node is looked up by the xlink's GUID so its file system
            // protection is kept on the rebuilt node.
            TreeNode original = parent.GetChildByItemId(changedChild.Xlink.GUID);
            TreeNode changedNode = treeOperations.BuildChangedNode(changedChild);
            changedNode.ItemFSProtection = original.ItemFSProtection;
            return changedNode;
        }

        void AssignFsProt(TreeNode result, TreeChangedNode changed)
        {
            if (changed.CheckinData == null)
                return;

            // A protection of -1 means no change. The existing protection on the result node is
            // then kept.
            if (changed.CheckinData.ItemFSProtection == -1)
                return;

            result.ItemFSProtection = changed.CheckinData.ItemFSProtection;
        }

        void CheckMoveReference(TreeChangedNode moved)
        {
            Common.CmAssert.CheckNull(moved.GetNodeToProcess(),
                    "The changes applier cannot work without the moved references");
        }

        void MarkStructureChanges()
        {
            mbHasStructureChanges = true;
        }

        void ResetStructureChanges()
        {
            mbHasStructureChanges = false;
        }

        TreeOperations mTreeOperations;
        List<TreeNode> mChangedNodes;
        bool mbApplyCoOnRevision;
        bool mbHasStructureChanges;
    }
}
