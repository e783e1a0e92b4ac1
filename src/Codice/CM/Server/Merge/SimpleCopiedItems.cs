/*
 * Keeps a set of item ids flagged as simple-copied; adding an id already present or removing an
 * absent one changes nothing.
 */
using System.Collections.Generic;

namespace Codice.CM.Server.Merge
{
    internal class SimpleCopiedItems
    {
        internal void AddSimpleCopied(object itemId)
        {
            mSimpleCopiedItemIds.Add(itemId);
        }

        internal void RemoveSimpleCopied(object itemId)
        {
            mSimpleCopiedItemIds.Remove(itemId);
        }

        internal bool IsSimpleCopied(object itemId)
        {
            return mSimpleCopiedItemIds.Contains(itemId);
        }

        HashSet<object> mSimpleCopiedItemIds = new HashSet<object>();
    }
}
