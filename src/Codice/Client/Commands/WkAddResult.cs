/*
 * Result of an add: the added tree nodes and errors for skipped items.
 */
using System.Collections.Generic;

using Codice.Client.Commands.WkTree;

namespace Codice.Client.Commands
{
    public class WkAddResult : WkTriggerResult
    {
        public AddWorkspaceTreeNode[] AddWkTreeNode;

        public List<ItemError> SkippedErrors = new List<ItemError>();
    }
}
