/*
 * Collects the new-data checkin entries of a changed tree, gives each one a new repository id and
 * uploads their file data with FileUploader.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Pull.Trees;
using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    internal static class GitDataUploader
    {
        internal static void UploadChangedData(
            RepositoryInfo repInfo,
            TreeChangedNode chgTree,
            IItemHandler itemHandler)
        {
            IList<GitPullerNewDataCheckinData> newData = GetNewData(chgTree);

            UploadNewData(repInfo, newData, itemHandler);
        }

        /// <summary>
        /// Walks the tree breadth-first with a queue, so entries come out level by level. Nodes
        /// whose checkin data is not new data are skipped, but their children are still visited. A
        /// null tree yields an empty list.
        /// </summary>
        static IList<GitPullerNewDataCheckinData> GetNewData(
            TreeChangedNode chgTree)
        {
            List<GitPullerNewDataCheckinData> result =
                new List<GitPullerNewDataCheckinData>();

            if (chgTree == null)
                return result;

            Queue<TreeChangedNode> nodes = new Queue<TreeChangedNode>();
            nodes.Enqueue(chgTree);

            for (; ; )
            {
                if (nodes.Count == 0)
                    break;

                TreeChangedNode current = nodes.Dequeue();

                GitPullerNewDataCheckinData newData =
                    current.CheckinData as GitPullerNewDataCheckinData;

                if (newData != null)
                    result.Add(newData);

                if (current.HasChildren)
                {
                    foreach (TreeChangedNode child in current.Children)
                        nodes.Enqueue(child);
                }
            }

            return result;
        }

        static void UploadNewData(
            RepositoryInfo repInfo,
            IList<GitPullerNewDataCheckinData> newData,
            IItemHandler itemHandler)
        {
            // With no new data, no ids are requested and no upload is started.
            if (newData.Count == 0)
                return;

            // Ids are requested in one call and assigned by position. Each element must be a boxed
            // long, or the cast throws InvalidCastException.
            IList newIds = itemHandler.GetNewRepositoryIds(repInfo.Id, newData.Count);

            for (int i = 0; i < newData.Count; i++)
                newData[i].NewId = (long)newIds[i];

            FileUploader.UploadData(repInfo, newData);
        }
    }
}
