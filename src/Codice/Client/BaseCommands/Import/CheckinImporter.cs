/*
 * Writes imported foreign commits into a repository through an item handler, and keeps related
 * tree data in shape. A checkin goes either from a tree of changed nodes, serialized for the
 * handler, or from a root revision id that is already stored. Both ways set the author and
 * committer before the handler call and clear them afterwards, and turn any failure into an
 * exception that names the commit. Static helpers cut comments to length, fill checkin metadata on
 * a changed tree before it is sent, and merge a newly received tree into a local server tree that
 * is then saved.
 */
using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.Foreign;
using Codice.LogWrapper;
using System;

namespace Codice.Client.BaseCommands.Import
{
    public sealed class CheckinImporter
    {
        internal CheckinImporter(
            RepositoryInfo repInfo,
            IItemHandler itemHandler)
        {
            mRepInfo = repInfo;
            mItemHandler = itemHandler;
        }

        /// <summary>
        /// Moves the repository date to one minute before the given UTC ticks, through a handler
        /// call whose name says it acts only on an empty repository; ticks for 10:00 become 09:59.
        /// Any failure, including ticks outside the DateTime range, is logged as a warning and not
        /// rethrown, so the import goes on.
        /// </summary>
        internal void ResetRepositoryDate(long utcTicks)
        {
            try
            {
                DateTime repoTime = new DateTime(utcTicks);
                repoTime = repoTime.AddMinutes(-1);
                mItemHandler.ResetRepositoryDateIfEmpty(mRepInfo.Id, (ulong)repoTime.Ticks);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("The repository date could not be changed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// The owner is passed as the author and the committer is left empty.
        /// </summary>
        internal CheckInResult PerformCheckin(
            CheckinSource ciSource,
            TreeChangedNode changedTree,
            string commitId,
            long brId,
            string owner)
        {
            return PerformCheckin(ciSource, changedTree, commitId, brId,
               owner, string.Empty);
        }

        internal CheckInResult PerformCheckin(
            CheckinSource ciSource,
            TreeChangedNode changedTree,
            string commitId,
            long brId,
            string author,
            string committer)
        {
            // A new changeset id of zero means there is nothing to check in: the handler checkin
            // is never called, and the result reports changeset 0 with the tree of changeset 0.
            if (ciSource.newCsetId == 0)
            {
                return new CheckInResult()
                {
                    CreatedChangesetId = 0,
                    Tree = mItemHandler.GetChangesetTree(mRepInfo.Id, 0, "/", TreeOptions.None),
                };
            }

            // The author data is set before the handler call and cleared in the finally block, so
            // it is cleared even when the checkin throws.
            Credentialization credentialization = new Credentialization();
            credentialization.SetAuthor(author, committer);
            
            try
            {
                // The changed tree is wrapped in a serialized form bound to this repository before
                // it is sent.
                return mItemHandler.CheckIn(
                    mRepInfo.Id, brId, new Codice.CM.Common.Serialization.SerializedTreeChangedNode(mRepInfo.Id, changedTree, true),
                    ciSource);
            }
            catch (Exception e)
            {
                throw BuildCheckinException(commitId, e);
            }
            finally
            {
                credentialization.CleanAuthor();
            }
        }

        internal CheckInResult PerformCheckin(
            CheckinSource ciSource,
            long rootRevId,
            string commitId,
            long brId,
            string owner)
        {
            return PerformCheckin(ciSource, rootRevId, commitId, brId,
               owner, string.Empty);
        }

        /// <summary>
        /// Checks in a tree already stored under rootRevId instead of sending changed nodes. Unlike
        /// the tree variant, it has no shortcut for a zero changeset id.
        /// </summary>
        internal CheckInResult PerformCheckin(
            CheckinSource ciSource,
            long rootRevId,
            string commitId,
            long brId,
            string author,
            string committer)
        {
            Credentialization credentialization = new Credentialization();
            credentialization.SetAuthor(author, committer);
            try
            {
                return mItemHandler.CheckIn(mRepInfo.Id, brId, rootRevId, ciSource);
            }
            catch (Exception e)
            {
                throw BuildCheckinException(commitId, e);
            }
            finally
            {
                credentialization.CleanAuthor();
            }
        }

        /// <summary>
        /// Logs the failure at fatal level with its message and stack trace. It returns a new
        /// exception holding only the localized text, the commit id and the original message, so
        /// the stack trace survives in the log alone.
        /// </summary>
        static Exception BuildCheckinException(string commitId, Exception e)
        {
            string error = Environment.NewLine
                + e.Message
                + Environment.NewLine
                + e.StackTrace;

            mLog.FatalFormat("Error importing commit {0}.{1}", commitId, error);

            return new Exception(string.Format(
                Localization.GetString("ERROR_IMPORTING_COMMIT"), commitId, e.Message));
        }

        /// <summary>
        /// Caps comments at MAX_COMMENT_LENGTH characters: a 1500-character comment keeps its first
        /// 1000, and shorter comments are returned unchanged.
        /// </summary>
        internal static string GetComment(string comment)
        {
            if (comment.Length <= MAX_COMMENT_LENGTH)
                return comment;

            return comment.Substring(0, MAX_COMMENT_LENGTH);
        }

        /// <summary>
        /// Recursively makes sure every node has CheckinData, then fills in its type and
        /// protection. Nodes with children are marked as directories and recursed into; any node
        /// without children, directory or not, takes the leaf branch.
        /// </summary>
        internal static void FillCheckinDataFields(TreeChangedNode node)
        {
            if (node == null)
                return;

            if (node.CheckinData == null)
                node.CheckinData = new CheckinItemData();

            if (!node.HasChildren)
            {
                if (node.RevInfo != null)
                    node.CheckinData.Type = node.RevInfo.Type;

                // -1 marks an unset protection, so the leaf keeps only its type.
                if (node.ItemFSProtection == -1)
                    return;

                // The protection holds octal digits stored as a decimal number, so its text is
                // parsed in base 8: 755 becomes "755" and then 493.
                int fsProtectOctalWithZero = Convert.ToInt32(node.ItemFSProtection.ToString(), 8);

                node.CheckinData.ItemFSProtection = fsProtectOctalWithZero;

                return;
            }
                        
            node.CheckinData.Type = EnumRevisionType.enDirectory;

            foreach (TreeChangedNode child in node.Children)
                FillCheckinDataFields(child);
        }

        /// <summary>
        /// Merges root into localTree starting at "/", then saves the whole local root through the
        /// loader. The save happens even when no node could be located.
        /// </summary>
        internal static void UpdateTree(ServerTree localTree, TreeNode root, TreeLoader treeLoader)
        {
            DoUpdateTree("/", localTree, root);
            treeLoader.SaveTree(localTree.Root);
        }

        static void DoUpdateTree(string cmpath, ServerTree localTree, TreeNode newNode)
        {
            if (localTree == null)
                return;

            TreeNode nodeToModify = localTree.GetNodeToModify(cmpath);

            // A path missing from the local tree is logged and skipped, together with its whole
            // new subtree.
            if (nodeToModify == null)
            {
                mLog.WarnFormat(string.Format(
                    "Could not locate item '{0}' in tree. (cs:{1}). Skipped.",
                    cmpath, newNode.RevInfo.Changeset));
                return;
            }

            // The existing local node takes the new name, revision and protection. Local children
            // that are absent from the new node stay in place.
            nodeToModify.Name = newNode.Name;       
            nodeToModify.RevInfo = newNode.RevInfo;
            nodeToModify.ItemFSProtection = newNode.ItemFSProtection;

            if (newNode.Children == null)
                return;

            foreach (TreeNode newNodeChild in newNode.Children)
            {
                TreeNode localTreeNodeChild = nodeToModify.GetChildByName(newNodeChild.Name);

                // A child unknown to the local tree is attached as a whole subtree; a known child
                // is merged recursively under its combined path.
                if (localTreeNodeChild == null)
                {
                    nodeToModify.AddChild(newNodeChild);
                    continue;
                }

                DoUpdateTree(WorkspacePath.CombineCmPath(cmpath, newNodeChild.Name), localTree, newNodeChild);
            }
        }

        /// <summary>
        /// Length limit used by GetComment.
        /// </summary>
        const int MAX_COMMENT_LENGTH = 1000;

        RepositoryInfo mRepInfo;
        IItemHandler mItemHandler;
        static readonly ILog mLog = LogManager.GetLogger("import");
    }
}
