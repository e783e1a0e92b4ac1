/*
 * Exposes a modifier list; callers edit its items but cannot replace the list.
 */
using System.Collections.Generic;

namespace Codice.Tree
{
    public interface IModifiable
    {
        List<string> Modifiers { get; }
    }
}
