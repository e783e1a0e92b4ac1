/*
 * Result of a check-in: affected tree nodes, a new xlink target, the exception if it failed, and
 * the created changeset's name and id.
 */
using System;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;

namespace Codice.Client.Commands
{
    public class WkCheckInResult : WkTriggerResult
    {
        public WorkspaceTreeNode[] WkTreeNodes = null;

        public ClientXlink NewXlinkTarget = null;

        // cm ci failed
        public Exception CiError = null;

        public string CreatedChangeset = string.Empty;
        /// <summary>
        /// Stays -1 unless an id is assigned.
        /// </summary>
        public long CreatedChangesetId = -1;
    }
}
