/*
 * Reads the latest stored sequence snapshot of a repository. It takes the comment of the object
 * row with the highest id among rows of type 21 (the type SaveSnapshot inserts) and parses it into
 * a RepositorySequenceSnapshot, returning null when no such row exists.
 */
using System;

using Codice.CM.Data;

namespace Codice.CM.Data.Sequence
{
    internal static class RepositorySequenceSnapshotReader
    {
        internal static RepositorySequenceSnapshot GetLastSequenceSnapshot(
            CmConnection conn, DataConnection dataConn)
        {
            object val = dataConn.ExecuteScalar(
                conn, LAST_SHANPSHOT_QUERY);

            if (val == null || val == DBNull.Value)
                return null;

            return RepositorySequenceSnapshotParser.Parse((string)val);
        }

        const string LAST_SHANPSHOT_QUERY =
            "SELECT o.scomment" +
            "   FROM object o" +
            "       INNER JOIN" +
            "            (SELECT max(iobjid) as iobjid FROM object WHERE itype = 21) omax" +
            "       ON omax.iobjid = o.iobjid";
    }
}
