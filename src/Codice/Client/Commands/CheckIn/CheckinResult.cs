/*
 * Plain data carriers for a check-in: CheckinParams holds the paths, comment, time and flags
 * passed in, and CheckinResult gathers what came out, such as the changed tree, workspace tree
 * nodes, created changesets, the last changeset id and nested CheckinResult objects in Children.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;

namespace Codice.Client.Commands.CheckIn
{
    public class CheckinResult
    {
        public WorkspaceInfo wkInfo;
        public TreeChangedNode ChangedTree;
        public WorkspaceTreeNode[] WkTreeNodes;
        public List<string> CreatedChangesets;
        public long LastCreatedChangesetId;
        public CmException AfterServerCheckInTriggerException;
        public List<CheckinResult> Children;

        public ClientXlink NewXlinkTarget;
        public RepositorySpec RepSpec;
        public long WorkingBrId;
        public bool AreChangeRequestsApplied;
    }

    public class CheckinParams
    {
        public string[] paths;
        public string comment;
        public DateTime time;
        public CheckinFlags flags;
    }
}
