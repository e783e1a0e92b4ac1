/*
 * Loads every ACL of one repository into an AclCache in three passes over a single connection.
 * First the acl table yields one builder per ACL id. Then aclentry and aclinhentry rows are
 * attached to their builders by fidacl. Last, each builder becomes an Acl, and all of them reach
 * the cache in one AddAcls call. ReadAllAcls must run first, because the later passes only attach
 * to builders that already exist and drop rows whose ACL is absent. Entry SEIDs start from the raw
 * fidseid value and are resolved afterwards through the repository seid cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;

using Codice.LogWrapper;

namespace Codice.CM.Data.Security
{
    internal class AllAclReader
    {
        internal AllAclReader(RepId repId, DataConnection dataConn)
        {
            mRepId = repId;
            mDataConn = dataConn;
        }

        internal void FillCache(AclCache cache,
            RepositorySeidCache repositorySeidCache)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(mRepId);
            try
            {
                // TickCount is in milliseconds; each pass logs its own elapsed time at debug
                // level.
                int startTime = Environment.TickCount;
                ReadAllAcls(conn);
                mLog.DebugFormat(
                    "AllAclReader reading all acls for repository {0}. {1} ms",
                    mRepId,
                    Environment.TickCount - startTime);

                startTime = Environment.TickCount;
                LoadAllEntries(conn, repositorySeidCache);
                mLog.DebugFormat("AllAclReader reading all acl entries for repository {0}. {1} ms",
                    mRepId,
                    Environment.TickCount - startTime);

                startTime = Environment.TickCount;
                LoadAllInheritance(conn);
                mLog.DebugFormat("AllAclReader reading all acl inheritance entries for repository {0}. {1} ms",
                    mRepId,
                    Environment.TickCount - startTime);

                startTime = Environment.TickCount;
                ArrayList acls = new ArrayList();
                // One Acl per builder, in dictionary enumeration order; ACLs with no entries or
                // inheritance are included.
                foreach (AclBuilder aclBuilder in mAclBuilders.Values)
                {
                    acls.Add(aclBuilder.GetAcl());
                }

                cache.AddAcls(acls);
                mLog.DebugFormat("AllAclReader updating ACL cache for repository {0}. {1} ms",
                    mRepId,
                    Environment.TickCount - startTime);
            }
            finally { mDataConn.ReleaseConnection(conn); }
        }

        void ReadAllAcls(CmConnection conn)
        {
            CmDataReader reader = mDataConn.ExecuteReader(conn,
                "SELECT iaclid, fidcreator FROM acl");

            try
            {
                while (reader.Reader.Read())
                {
                    AclBuilder builder = new AclBuilder();
                    builder.AclId = Convert.ToInt64(reader.Reader[0]);
                    // The creator object is rebuilt from the fidcreator id within this repository.
                    builder.CreatorObject = AclReader.GetObjectCreatorSOT(
                        mRepId, Convert.ToInt64(reader.Reader[1]));

                    // Dictionary.Add throws if the same iaclid is read twice.
                    mAclBuilders.Add(builder.AclId, builder);
                }
            }
            finally { mDataConn.ReleaseReader(reader); }
        }

        void LoadAllEntries(CmConnection conn, RepositorySeidCache repositorySeidCache)
        {
            List<AclEntry> entries = new List<AclEntry>();
            CmDataReader reader = mDataConn.ExecuteReader(conn,
                "SELECT fidacl, fidseid, igranted, idenied, " +
                    "ioverridegranted, ioverridedenied " +
                    "FROM aclentry");

            try
            {
                while (reader.Reader.Read())
                {
                    AclEntry entry = new AclEntry();
                    // The SEID is built from the fidseid id as text; it is resolved to the real
                    // identity at the end of this method.
                    entry.Seid = new SEID(Convert.ToString(reader.Reader[1]), false);
                    entry.Perm.AddGranted((Permissions)Convert.ToInt32(reader.Reader[2]));
                    entry.Perm.AddDenied((Permissions)Convert.ToInt32(reader.Reader[3]));
                    entry.Perm.AddOverrideGranted((Permissions)Convert.ToInt32(reader.Reader[4]));
                    entry.Perm.AddOverrideDenied((Permissions)Convert.ToInt32(reader.Reader[5]));

                    long aclId = reader.GetIntId(0);
                    AclBuilder builder;
                    mAclBuilders.TryGetValue(aclId, out builder);

                    // Rows whose ACL was not read are logged and skipped. They are also kept out
                    // of the entries list, so their SEIDs are never resolved.
                    if (builder == null)
                    {
                        mLog.ErrorFormat(
                            "There are entries for ACL {0} but the acl is not found",
                            aclId);

                        continue;
                    }

                    builder.Entries.Add(entry);
                    // Collected so all SEIDs can be resolved in one call after the reader has been
                    // released on this same connection.
                    entries.Add(entry);
                }
            }
            finally { mDataConn.ReleaseReader(reader); }

            AclReader.FillSeidsOnAclEntries(mDataConn,
                repositorySeidCache.GetCache(mRepId), conn, entries);
        }

        void LoadAllInheritance(CmConnection conn)
        {
            CmDataReader reader = mDataConn.ExecuteReader(conn,
                "SELECT fidacl, iidaclinh FROM aclinhentry");

            try
            {
                while (reader.Reader.Read())
                {
                    AclInheritanceEntry entry = new AclInheritanceEntry();
                    // iidaclinh is the inherited ACL; the owning ACL comes from fidacl below.
                    entry.AclId = Convert.ToInt64(reader.Reader[1]);

                    long aclId = reader.GetIntId(0);
                    AclBuilder builder;
                    mAclBuilders.TryGetValue(aclId, out builder);

                    if (builder == null)
                    {
                        mLog.ErrorFormat(
                            "There are inheritance entries for Acl {0} but the Acl is not found",
                            aclId);

                        continue;
                    }

                    builder.Inheritance.Add(entry);
                }
            }
            finally { mDataConn.ReleaseReader(reader); }
        }

        /// <summary>
        /// Mutable accumulator for one ACL while its rows arrive. AclId stays -1 until ReadAllAcls
        /// sets it.
        /// </summary>
        class AclBuilder
        {
            public long AclId = -1;
            public SOT CreatorObject;
            public List<AclEntry> Entries = new List<AclEntry>();
            public List<AclInheritanceEntry> Inheritance =
                new List<AclInheritanceEntry>();

            internal virtual Codice.CM.Server.Acl GetAcl()
            {
                Codice.CM.Server.Acl acl = new Codice.CM.Server.Acl();
                acl.AclId = AclId;
                acl.CreatorObject = CreatorObject;
                // The lists are copied to arrays here, so the Acl gets the rows present at the
                // time of the call.
                acl.Inheritance = Inheritance.ToArray();
                acl.Entries = Entries.ToArray();

                return acl;
            }
        }

        Dictionary<long, AclBuilder> mAclBuilders =
            new Dictionary<long, AclBuilder>();

        readonly RepId mRepId;
        readonly DataConnection mDataConn;

        static ILog mLog = LogManager.GetLogger("Security");
    }
}
