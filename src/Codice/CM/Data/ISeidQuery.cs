/*
 * Lists all SEIDs as a non-generic list, and checks for a SEID or looks up its numeric id within
 * one repository.
 */
using System.Collections;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface ISeidQuery
    {
        IList GetAllSeid();

        bool RepositorySeidExists(
            RepId repId,
            SEID seid);

        long GetRepositorySeidId(
            RepId repId,
            SEID seid);
    }
}
