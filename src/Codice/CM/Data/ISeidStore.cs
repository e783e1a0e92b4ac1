/*
 * Records SEIDs in a repository as active, with separate calls for testing and import, as
 * inactive, or in bulk for a push. UpdateSeidData replaces the data value of an existing SEID and
 * takes no repository.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface ISeidStore
    {
        void CreateActiveSeidForTesting(
            RepId repId,
            SEID seid);

        void CreateActiveSeidForImport(
            RepId repId,
            SEID seid);

        void CreateInactiveSeid(
            RepId repId,
            SEID seid);

        void CreateSeidsForPush(
            RepId repId,
            List<SEID> seids);

        void UpdateSeidData(
            SEID oldSeid,
            string newDataValue);
    }
}
