/*
 * Holds a walk's output as two public lists, both null until assigned.
 */
using System.Collections.Generic;

namespace Codice.CM.Common
{
    public class ChangesetWalkResult
    {
        public List<ChangesetInfo> Changesets;
        public List<MergeLink> Merges;
    }
}
