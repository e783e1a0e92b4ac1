/*
 * Orders changesets by UTC timestamp, earliest first.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.GitRepo
{
    class ChangesetSorter : IComparer<ChangesetInfo>
    {
        int IComparer<ChangesetInfo>.Compare(ChangesetInfo x, ChangesetInfo y)
        {
            // Equal timestamps compare as 0, so List.Sort may leave such changesets in any order.
            return DateTime.Compare(x.UtcTimeStamp, y.UtcTimeStamp);
        }
    }
}
