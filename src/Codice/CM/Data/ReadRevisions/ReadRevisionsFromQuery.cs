/*
 * Runs a revision query for the read strategies that use one query and fills the caller's
 * RevisionInfo objects from its rows. Each row goes to ObjectManager.GetRevisionInfo with a
 * dictionary-backed provider, which returns the entry for the row's id, or a scratch object for
 * ids that were not requested. The reader and command are released in a finally block even when
 * execution or parsing fails.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data.ReadRevisions
{
    internal static class ReadRevisionsFromQuery
    {
        internal static void Read(
            CmConnection conn,
            RepId repId,
            string query,
            Dictionary<long, RevisionInfo> readRevInfos,
            DataConnection dataConn)
        {
            CmCommand cmd = dataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
            cmd.CommandText = query;

            DictionaryRevisionInfoObjectProvider revProvider = new
                DictionaryRevisionInfoObjectProvider(readRevInfos);

            CmDataReader dr = null;

            try
            {
                dr = dataConn.ExecuteReader(conn, cmd);

                while (dr.Read())
                    ObjectManager.GetRevisionInfo(repId, dr, revProvider);
            }
            finally
            {
                dataConn.ReleaseReader(dr);
                dataConn.ReleaseCommand(conn, cmd);
            }
        }

        /// <summary>
        /// Uses the same column list as the other strategies' queries, limited only by the join
        /// between revision and object.
        /// </summary>
        internal const string READ_REVISIONS_QUERY = @"SELECT  " +
            "r.iobjid as iobjid, " +
            "r.isize as isize, " +
            "r.fiditem as fiditem, " +
            "r.fidparentrevision as fidparentrevision, " +
            "r.fidbranch as fidbranch, " +
            "r.shash as shash, " +
            "r.itype as itype, " +
            "r.fidchangeset as fidchangeset ,  " +

            "o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner,  " +
            "o.fidacl as fidacl " +
        " FROM revision r, object o " +
        " WHERE r.iobjid = o.iobjid";
    }
}
