/*
 * Plain data holder for one checkin: target branch, workspace and repository info, changed tree,
 * timestamp, comment, mount point, parent changeset and pending merge links, all set by callers
 * through public fields.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.Client.Commands.CheckIn
{
    public class CheckinOperationData
    {
        public long BrId = -1;
        public Codice.CM.Common.WorkspaceInfo WkInfo;
        public Codice.CM.Common.RepositoryInfo RepInfo;
        public Codice.Client.Commands.Tree.TreeChangedNode ChangedTree;
        public ulong UtcTimeTicks;
        public string Comment;
        public MountPointWithPath Mount;
        /// <summary>
        /// Starts at -1, like BrId, until a caller assigns it.
        /// </summary>
        public long ParentChangesetId = -1;
        public bool bIsFullWorkspaceCheckin;
        public string WorkspaceBasePath;
        public PendingMergeLink[] PendingMergeLinks;
    }
}
