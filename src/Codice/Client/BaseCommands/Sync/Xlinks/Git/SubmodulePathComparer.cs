/*
 * Orders submodules by Path using an invariant-culture string comparison, which GitXlinkPusher
 * uses to sort .gitmodules entries.
 */
using System;
using System.Collections.Generic;

using Codice.Foreign.Git.Submodules;

namespace Codice.Client.BaseCommands.Sync.Xlinks.Git
{
    internal class SubmodulePathComparer : IComparer<Submodule>
    {
        public int Compare(Submodule x, Submodule y)
        {
            return StringComparer.InvariantCulture.Compare(x.Path, y.Path);
        }
    }
}
