/*
 * Serializable pairing of a tree root with a changeset id.
 */
using System;

namespace Codice.CM.Common.Tree
{
    [Serializable]
    public class SelectorContent
    {
        public TreeNode Tree;
        public long ChangesetId;
    }
}
