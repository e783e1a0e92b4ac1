/*
 * Reads one ACL, its entries and its inheritance entries from the database for a single
 * repository, or for the server when built with RepId.Invalid and given a caller-supplied
 * connection. Read loads the acl row, fills entries, fills inheritance entries, then caches the
 * finished ACL. Entries are first built with the raw seid id held in the SEID's data;
 * FillSeidsOnAclEntries then replaces each with the resolved SEID and drops entries whose id does
 * not resolve. Read is the only method here that opens a connection and releases it; the others
 * use and leave open the connection they are handed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.Data.Security
{
    /// <summary>
    /// Reads ACLs info from the database.
    /// </summary>
    internal class AclReader
    {
        internal AclReader(RepId repId, DataConnection dataConn)
        {
            mRepId = repId;
            mDataConn = dataConn;
        }

        /// <summary>
        /// Returns Acl read from DataBase, filling its entries and
        /// inheritance entries, and stores it in the repository ACL cache.
        /// </summary>
        internal Acl Read(
            long aclId, 
            RepositorySeidCache repositorySeidCache,
            RepositoryAclCache repoAclCache)
        {
            // The connection is released in the finally block whether the read succeeds, returns
            // null or throws.
            CmConnection conn = mDataConn.GetRepositoryConnection(mRepId);

            try
            {
                string query =
                    "SELECT iaclid, fidcreator " +
                    "FROM acl " +
                    "WHERE iaclid = " + aclId;

                Acl acl = LoadAcl(conn, query);

                // A missing acl row returns null and stores nothing in the cache.
                if (acl == null)
                    return null;

                FillAclEntries(
                    repositorySeidCache.GetCache(mRepId),
                    conn, acl);

                FillAclInheritanceEntries(conn, acl);

                // The ACL is cached only after its entries and inheritance entries are filled, so
                // the cache receives the completed ACL.
                repoAclCache.GetCache(mRepId).SetAcl(acl);

                return acl;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Server ACL entries carry only granted and denied columns, so the flag tells
        /// DoFillAclEntries not to read override columns 3 and 4.
        /// </summary>
        internal void FillRepServerAclEntries(SeidCache cache, CmConnection conn, Acl acl)
        {
            string queryFormat =
                    "SELECT fidseid, igranted, idenied " +
                    "FROM aclentry WHERE fidacl = {0}";

            DoFillAclEntries(queryFormat, cache, conn, acl, true);
        }

        /// <summary>
        /// Repository ACL entries also carry override granted and override denied permissions, read
        /// from columns 3 and 4.
        /// </summary>
        internal void FillAclEntries(SeidCache cache, CmConnection conn, Acl acl)
        {
            string queryFormat =
                    "SELECT fidseid, igranted, idenied, ioverridegranted, ioverridedenied " +
                    "FROM aclentry WHERE fidacl = {0}";

            DoFillAclEntries(queryFormat, cache, conn, acl, false);
        }

        /// <summary>
        /// The ACL id is bound as a parameter whose name replaces {0} in queryFormat. Every row
        /// becomes an AclEntry whose SEID temporarily holds the seid id text from column 0. Seid
        /// resolution runs only after the reader and command are released, and uses the same
        /// connection.
        /// </summary>
        void DoFillAclEntries(
            string queryFormat,
            SeidCache cache,
            CmConnection conn, Acl acl,
            bool bIsFetchingRepServerEntries)
        {
            List<AclEntry> aclList = new List<AclEntry>();
            CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
            CmDataReader dataReader = null;

            try
            {
                string aclIdParamName = mDataConn.GetParametersNamePrefix().ToString()
                    + "fidacl";

                string query = string.Format(queryFormat, aclIdParamName);

                cmd.Parameters.Clear();

                IDataParameter parameter = cmd.CreateParameter();
                parameter.ParameterName = aclIdParamName;
                cmd.Parameters.Add(parameter);

                cmd.CommandText = query;

                (cmd.Parameters[0] as IDataParameter).Value = acl.AclId;

                dataReader = mDataConn.ExecuteReader(conn, cmd);

                while (dataReader.Read())
                {
                    AclEntry entry = new AclEntry();

                    // This SEID is a placeholder holding the numeric seid id;
                    // FillSeidsOnAclEntries parses it with int.Parse and replaces it.
                    entry.Seid = new SEID(
                        Convert.ToString(dataReader.Reader[0]), false);
                    entry.Perm.AddGranted(
                        (Permissions)Convert.ToInt32(dataReader.Reader[1]));
                    entry.Perm.AddDenied(
                        (Permissions)Convert.ToInt32(dataReader.Reader[2]));

                    if (!bIsFetchingRepServerEntries)
                    {
                        entry.Perm.AddOverrideGranted(
                            (Permissions)Convert.ToInt32(dataReader.Reader[3]));
                        entry.Perm.AddOverrideDenied(
                            (Permissions)Convert.ToInt32(dataReader.Reader[4]));
                    }
               
                    aclList.Add(entry);
                }
            }
            finally
            {
                cmd.Parameters.Clear();
                mDataConn.ReleaseReader(dataReader);
                mDataConn.ReleaseCommand(conn, cmd);
            }

            FillSeidsOnAclEntries(mDataConn, cache, conn, aclList);

            // The array is sized after invalid entries have been removed, so it holds only
            // resolved entries.
            acl.Entries = new AclEntry[aclList.Count];
            aclList.CopyTo(acl.Entries);
        }

        /// <summary>
        /// The cmdFillACL command is given its text and parameter only when it arrives with none; a
        /// command that already has them is reused with just the value changed. Unlike
        /// DoFillAclEntries, the parameter is not cleared afterwards. Each inheritance entry holds
        /// only an inherited ACL id, and an ACL with no rows gets a zero-length array.
        /// </summary>
        internal void FillAclInheritanceEntries(CmConnection conn, Acl acl)
        {
            CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdFillACL);
            CmDataReader dataReader = null;

            try
            {
                if (cmd.Parameters == null || cmd.Parameters.Count == 0)
                {
                    string aclIdParamName = mDataConn.GetParametersNamePrefix().ToString()
                    + "fidacl";

                    string query = string.Format(
                        "SELECT iidaclinh " +
                        "FROM aclinhentry WHERE fidacl = {0}", aclIdParamName);

                    cmd.Parameters.Clear();

                    IDataParameter parameter = cmd.CreateParameter();
                    parameter.ParameterName = aclIdParamName;
                    cmd.Parameters.Add(parameter);

                    cmd.CommandText = query;
                }

                (cmd.Parameters[0] as IDataParameter).Value = acl.AclId;

                dataReader = mDataConn.ExecuteReader(conn, cmd);

                ArrayList entries = new ArrayList();

                while (dataReader.Reader.Read())
                {
                    AclInheritanceEntry entry = new AclInheritanceEntry();

                    entry.AclId = Convert.ToInt64(dataReader.Reader[0]);

                    entries.Add(entry);
                }

                acl.Inheritance = new AclInheritanceEntry[entries.Count];
                entries.CopyTo(acl.Inheritance);
            }
            finally
            {
                mDataConn.ReleaseCommand(conn, cmd);
                mDataConn.ReleaseReader(dataReader);
            }
        }

        /**************** private methods *************************/

        internal static SOT GetObjectCreatorSOT(RepId repId, long creatorObjId)
        {
            // A non-negative creator is an object id inside the repository, while any negative
            // value marks the repository itself: fidcreator 42 gives SOTRepObject(repId, 42),
            // fidcreator -1 gives SOTRepository(repId).
            if (creatorObjId >= 0)
                return new SOTRepObject(repId, creatorObjId);
            else
                return new SOTRepository(repId);
        }

        /// <summary>
        /// Entries are resolved and pruned in place. The index advances only when an entry is kept,
        /// because RemoveAt shifts the next entry into slot i: for [bad, good], bad is removed and
        /// good is then checked at index 0. A seid text that is not an integer makes int.Parse
        /// throw.
        /// </summary>
        internal static void FillSeidsOnAclEntries(
            DataConnection dataConn, SeidCache cache, CmConnection conn,
            List<AclEntry> list)
        {
            for (int i = 0; i < list.Count; )
            {
                AclEntry currentEntry = list[i];

                int seidId = int.Parse(currentEntry.Seid.Data);

                currentEntry.Seid = SeidReader.GetSeidFromId(
                    dataConn, conn, cache, seidId);

                if (currentEntry.Seid == null)
                {
                    mLog.DebugFormat("Invalid seidid {0} in aclentry", seidId);
                    //Keep going removing the invalid objects
                    list.RemoveAt(i);
                    continue;
                }

                i++;
            }
        }

        Acl LoadAcl(CmConnection conn, string query)
        {
            CmDataReader dataReader = mDataConn.ExecuteReader(conn, query);

            try
            {
                // Only the first row is used; with no row the method returns null, and the reader
                // is still released by the finally block.
                if (!dataReader.Reader.Read())
                    return null;

                Acl newAcl = new Acl();

                newAcl.AclId = Convert.ToInt64(dataReader.Reader[0]);
                newAcl.CreatorObject = GetObjectCreatorSOT(
                    mRepId, Convert.ToInt64(dataReader.Reader[1]));

                return newAcl;
            }
            finally
            {
                mDataConn.ReleaseReader(dataReader);
            }
        }
        /**************** end private methods *************************/

        RepId mRepId;
        DataConnection mDataConn;

        static ILog mLog =
            LogManager.GetLogger("Security");
    }
}
