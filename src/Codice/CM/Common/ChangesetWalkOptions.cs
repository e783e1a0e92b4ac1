/*
 * Holds walk options as public fields; SkipUnlinkedCsets starts true, and both id lists start
 * null.
 */
using System.Collections.Generic;

namespace Codice.CM.Common
{
    public class ChangesetWalkOptions
    {
        public bool SkipUnlinkedCsets = true;
        public List<long> AlreadyMappedCsetIds;
        public List<long> ForcedBranchIds;
    }
}
