/*
 * Holds two untyped lists, Added and Moved, and reports empty only when both lists have no
 * entries.
 */
using System.Collections;

namespace Codice.CM.Common.Merge
{
    internal class DirectoryConflicDependencies
    {
        internal bool IsEmpty()
        {
            return (Added.Count == 0 && Moved.Count == 0);
        }

        internal ArrayList Added = new ArrayList();
        internal ArrayList Moved = new ArrayList();
    }
}
