/*
 * Collects messages from after-trigger exceptions, one per line, and reports failure once any text
 * is stored. AfterTriggerException wraps the joined text in a new exception each time it is read,
 * and WkCheckoutResult adds a list of skipped item errors.
 */
using System.Collections.Generic;

using Codice.Client.Commands.WkTree;
using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public class WkTriggerResult
    {
        public IList<WorkspaceTreeNode> WkNodes;

        public void AddTriggerMsg(CmAfterTriggerException ex)
        {
            if (ex == null)
                return;

            // Each message is followed by "\r\n", so the joined text ends with a line break.
            mAfterTriggerMsg += ex.Message + "\r\n";
        }

        /// <summary>
        /// Even an exception with an empty message marks a failure, because its line break is still
        /// appended.
        /// </summary>
        public bool HasTriggerFailed { get { return mAfterTriggerMsg != string.Empty; } }
        public CmAfterTriggerException AfterTriggerException
        {
            get
            {
                if (mAfterTriggerMsg == string.Empty)
                    return null;

                return new CmAfterTriggerException("TRIGGER_ERROR_MSG", mAfterTriggerMsg);
            }
        }
        public string AfterTriggerMessage { get { return mAfterTriggerMsg; } }

        string mAfterTriggerMsg = string.Empty;
    }

    public class WkCheckoutResult : WkTriggerResult
    {
        public List<ItemError> SkippedErrors = new List<ItemError>();
    }
}
