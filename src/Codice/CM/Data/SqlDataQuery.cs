/*
 * Reads repository metadata from the SQL store: branches, changesets, revisions, items, labels,
 * attributes, links, reviews, replication sources and GUID-to-id tables, and hands id sequencing
 * and trigger lookups to helper objects. Most readers share one pattern: borrow a repository
 * connection from the DataConnection, build SQL with inline values or a named parameter carrying
 * the provider's prefix, map rows through an ObjectManager builder passed as a
 * HandleResultDelegate, and release reader, command and connection in finally blocks. Owners are
 * resolved afterwards with CalculateRepOwner against the per-repository SEID cache. Batch lookups
 * reuse one command and change only the parameter value for each key. Results of generic queries
 * are then post-processed: id-only references are replaced with full objects, dangling ones are
 * dropped, and branch names are resolved through BranchNameResolver, which calls back into
 * GetBranchNameResolverDatas.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.LogWrapper;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Replication;
using System.Text;
using Codice.CM.Data.Replication;
using Codice.CM.Data.TreeReader;

using Codice.CM.Data.Security;
using Codice.CM.Data.ReadRevisions;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    internal class SqlDataQuery : IDataQuery, BranchNameResolver.IDataProvider
    {
        /// <summary>
        /// Source of every connection, command, reader, sequencer and parameter-name prefix used in
        /// this class. Each connection, command and reader borrowed from it is handed back to it in
        /// a finally block, so it owns their lifetime rather than this class.
        /// </summary>
        protected DataConnection mDataConn;
        /// <summary>
        /// Replication-oriented reader built over the same DataConnection and this instance.
        /// GUID-to-id translation, GUID lookups for id lists and branch changeset lookups used by
        /// replication go through it.
        /// </summary>
        protected DataQueryRep mDataQueryRep;
        /// <summary>
        /// Tree reader built in the constructor with this instance. It answers every changeset tree
        /// request, and GetChangesetTreeForRevision first loads the revision info before handing it
        /// over.
        /// </summary>
        protected TreeNodeReader mTreeNodeReader;
        /// <summary>
        /// Trigger lookups are passed straight to this reader, which is supplied by the caller and
        /// not created here.
        /// </summary>
        protected TriggerReader mTriggerReader;
        /// <summary>
        /// Shared per-repository SEID caches. CalculateRepOwner, review assignee lookups and
        /// changeset owner lookups all take the cache for the current repository from it.
        /// </summary>
        protected RepositorySeidCache mRepositorySeidCache;

        /// <summary>
        /// Pairs the GUID of each branch with the GUID of its head changeset. The branch row's
        /// ichangesetid must match a changeset on that same branch whose scomplete flag is 'T', so
        /// a branch whose head is not complete yields no row. The itype filters on both object
        /// joins keep each GUID tied to the intended kind of object.
        /// </summary>
        private const string BRANCHES_HEAD_QUERY = @"SELECT  bro.iguidhigh as ibrguidhigh, bro.iguidlow as ibrguidlow, 
                cso.iguidhigh as icsguidhigh, cso.iguidlow as icsguidlow  
 FROM branch br, object bro, changeset cs, object cso 
 WHERE br.iobjid = bro.iobjid AND bro.itype = 1   
   AND br.ichangesetid = cs.ichangesetid   
   AND br.iobjid = cs.fidbranch   
   AND cs.scomplete = 'T'   AND cs.iobjid = cso.iobjid AND cso.itype = 15";

        /// <summary>
        /// Prefix that marks a Guid predicate value as a comma-separated list of branch GUIDs.
        /// IsBranchesForGuidsQuery tests for it ignoring case, and GetGuids strips exactly this
        /// many characters before splitting.
        /// </summary>
        private const string LIST_GUIDS_CONDITION_PREFIX = "list";

        /// <summary>
        /// Builds the DataQueryRep and TreeNodeReader helpers over the given connection and passes
        /// this instance to both, so they can call back into these query methods. The trigger
        /// reader and SEID cache come from outside and are shared.
        /// </summary>
        internal SqlDataQuery(
            DataConnection dataConn,
            TriggerReader triggerReader,
            RepositorySeidCache repositorySeidCache)
        {
            mDataConn = dataConn;
            mDataQueryRep = new DataQueryRep(mDataConn, this);
            mTreeNodeReader = new TreeNodeReader(mDataConn, this);
            mTriggerReader = triggerReader;
            mRepositorySeidCache = repositorySeidCache;
        }

        /// <summary>
        /// Leaves every field null; only derived classes can call it, and they must set whatever
        /// their overrides rely on.
        /// </summary>
        protected SqlDataQuery()
        {
        }

        /// <summary>
        /// Hook for derived classes; the base implementation does nothing with the connection.
        /// </summary>
        internal virtual void Initialize(DataConnection dataConn)
        {
        }

        public long GetNextRepositoryObjectId(RepId repId)
        {
            return mDataConn.Sequencer.GetNextRepositoryObjectId(repId);
        }

        public List<long> GetNextRepositoryObjectIds(RepId repId, int count)
        {
            return mDataConn.Sequencer.GetNextRepositoryObjectIds(repId, count);
        }

        /// <summary>
        /// Draws from the same per-repository object id sequence as GetNextRepositoryObjectId, so
        /// each call advances that one counter.
        /// </summary>
        public long GetNextRepositoryObjectDataId(RepId repId)
        {
            return mDataConn.Sequencer.GetNextRepositoryObjectId(repId);
        }

        /// <summary>
        /// Uses the regular object id sequence rather than a separate bulk counter; the matching
        /// MakePersistentRepositoryObjectIdAfterBulkOperation is empty in this class.
        /// </summary>
        public long GetNextRepositoryObjectIdForBulkOperation(RepId repId)
        {
            return mDataConn.Sequencer.GetNextRepositoryObjectId(repId);
        }

        public void MakePersistentRepositoryObjectIdAfterBulkOperation(RepId repId)
        {
        }

        public long GetNextChangesetId(RepId repId)
        {
            return mDataConn.Sequencer.GetNextChangesetId(repId);
        }

        /// <summary>
        /// Asks the sequencer to reserve count changeset ids in one call; the single long returned
        /// is whatever the sequencer reports for that block.
        /// </summary>
        public long GetNextChangesetIds(RepId repId, int count)
        {
            return mDataConn.Sequencer.GetNextChangesetIds(repId, count);
        }

        public long GetNextShelveId(RepId repId)
        {
            return mDataConn.Sequencer.GetNextShelveId(repId);
        }

        public long GetNextSecurityPathBranchEntryId(RepId repId)
        {
            return mDataConn.Sequencer.GetNextSecurityPathBranchEntryId(repId);
        }

        public void NotifyChangesetId(RepId repId, long changesetId)
        {
            mDataConn.Sequencer.SetNextChangesetId(repId, changesetId);
        }

        /// <summary>
        /// Finds a branch by its short name under one parent branch. The name is escaped by the
        /// DataConnection before being placed inside the quoted SQL literal, and only the first
        /// matching row is built; with no match the result is null.
        /// </summary>
        public BranchInfo GetBranchByNameAndParent(
            RepId repId,
            string branchName,
            long parentId)
        {
            string query = string.Format(
                @"SELECT  b.iobjid as iobjid, b.sname as sname, b.fidparent as fidparent, b.ssmart as ssmart, b.ichangesetid as ichangesetid , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow
 FROM branch b, object o 
 WHERE b.iobjid=o.iobjid AND b.sname = '{0}' AND b.fidparent = {1}",
                 mDataConn.GetStringEscaped(branchName), parentId);

            return GetObjectForQuery<BranchInfo>(
                repId, query, ObjectManager.GetBranchInfo);
        }

        /// <summary>
        /// Reads one branch by object id; the join with object adds timestamp, owner, ACL, comment
        /// and both GUID halves. An unknown id gives null.
        /// </summary>
        public BranchInfo GetBranchInfo(RepId repId, long branchId)
        {
            string query = string.Format(
                @"SELECT  b.iobjid as iobjid, b.sname as sname, b.fidparent as fidparent, b.ssmart as ssmart, b.ichangesetid as ichangesetid , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow
 FROM branch b, object o WHERE b.iobjid=o.iobjid AND b.iobjid = {0}", branchId);

            return GetObjectForQuery<BranchInfo>(
                repId, query, ObjectManager.GetBranchInfo);
        }

        /// <summary>
        /// Lists every revision of an item. The comment column comes from the object row of the
        /// revision's changeset (o_cset), not the revision's own object row, so each revision
        /// carries its changeset's comment.
        /// </summary>
        public List<RevisionInfo> GetItemRevisionInfos(
            RepId repId, long itemId)
        {
            string query = string.Format(
                @"SELECT  r.iobjid as iobjid, r.isize as isize, r.fiditem as fiditem, r.fidparentrevision as fidparentrevision, r.fidbranch as fidbranch, r.shash as shash, r.itype as itype, r.fidchangeset as fidchangeset , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o_cset.scomment as scomment
  FROM object o, object o_cset, revision r, changeset c
  WHERE o.iobjid = r.iobjid and r.fiditem = {0} and
    r.fidchangeset = c.ichangesetid and c.iobjid = o_cset.iobjid", itemId);

            return GetListForQuery<RevisionInfo>(
                repId, query, ObjectManager.GetRevisionInfo);
        }

        /// <summary>
        /// Reads the stored data of a directory revision from revisiondata, using only the first
        /// row and its compression flag, decodes it into child entries with ChildrenItemReader, and
        /// then fills each child's item id through ResolveItemIds. A directory revision with no
        /// data row returns an empty array and no item ids are looked up.
        /// </summary>
        public virtual ChildItem[] GetRevisionChildren(RepId repId, long dirRevId)
        {
            List<ChildItem> children = new List<ChildItem>();

            // The same prefixed name is used in the SQL text and as the ParameterName, so they
            // always match; with a prefix of '@' the name would be '@id'.
            string idFieldName = "" + mDataConn.GetParametersNamePrefix() +
                "id";

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            CmCommand command = mDataConn.CreateCommand(
                conn, EnumCommandType.cmdNormal);

            try
            {
                command.CommandText = string.Format(
                @"SELECT d.icompression, d.bdata FROM revisiondata d 
  WHERE d.fidobject = {0}", idFieldName);

                command.Parameters.Clear();

                IDataParameter idParam = command.CreateParameter();
                idParam.ParameterName = idFieldName;
                command.Parameters.Add(idParam);
                idParam.Value = dirRevId;

                CmDataReader reader = mDataConn.ExecuteReader(conn, command);
                try
                {
                    // With no data row the method returns early; both finally blocks still run, so
                    // reader, command and connection are released on this path too.
                    if (!reader.Read())
                        return children.ToArray();

                    ChildrenItemReader childrenReader = new ChildrenItemReader();
                    IList childItems = childrenReader.ReadChildren(
                        reader, dirRevId);
                    foreach (ChildItem childItem in childItems)
                        children.Add(childItem);
                }
                finally
                {
                    reader.Close();
                    mDataConn.ReleaseReader(reader);
                }
            }
            finally
            {
                // Clearing in the finally block runs on the normal path, the early return and any
                // exception, so the command goes back to the DataConnection without a leftover
                // parameter.
                command.Parameters.Clear();

                mDataConn.ReleaseCommand(conn, command);
                mDataConn.ReleaseConnection(conn);
            }

            // Runs after this method's connection has been released; ResolveItemIds borrows its
            // own connection.
            ResolveItemIds(repId, children);

            return children.ToArray();
        }

        /// <summary>
        /// Returns the selected changeset's number plus the numbers of every changeset on the same
        /// branch that descends from it through parent links, in breadth-first order. All
        /// changesets of the branch are loaded once, grouped by parent number and walked from the
        /// selected one. Example: with children 3→4, 3→5 and 5→6 and changeset 3 selected, the
        /// result is 3, 4, 5, 6.
        /// </summary>
        public ICollection<long> GetMoveCandidates(RepId repId, ChangesetInfo selectedCset)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                List<ChangesetInfo> csetsOnBranch = GetChangesetsOnBranch(conn, selectedCset.BranchId);
                Dictionary<long, List<ChangesetInfo>> csetsByParent = IndexByParent(csetsOnBranch);
                List<ChangesetInfo> descendants = FindDescendants(selectedCset, csetsByParent);
                var changesetIds = new List<long>(descendants.Count);
                foreach (var cset in descendants)
                {
                    changesetIds.Add(cset.ChangesetId);
                }
                return changesetIds;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Fills FileItemId for each child from its revision id. The local tree cache is tried
        /// first, except on Cloud1 servers where no cache is used; otherwise one scalar query per
        /// child runs on a single prepared command whose parameter value changes each time.
        /// </summary>
        private void ResolveItemIds(RepId repId, List<ChildItem> children)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            CmCommand command = mDataConn.CreateCommand(
                conn, EnumCommandType.cmdNormal);

            try
            {
                string revIdFieldName = "" + mDataConn.GetParametersNamePrefix() +
                    "id";

                command.CommandText = string.Format(
                       @"SELECT r.fiditem FROM revision r 
  WHERE r.iobjid = {0}", revIdFieldName);

                command.Parameters.Clear();

                IDataParameter revParam = command.CreateParameter();
                revParam.ParameterName = revIdFieldName;
                command.Parameters.Add(revParam);

                Codice.CM.Data.TreeReader.Cache.Local.TreeLocalCache cache = Codice.CM.Server.ServerConf.Get().IsCloud1() ? null :
                    Codice.CM.Data.TreeReader.Cache.Local.TreeLocalCache.Get(mDataConn.Config, repId);

                foreach (ChildItem child in children)
                {
                    if (cache != null)
                    {
                        child.FileItemId = cache.GetRevisionItemId(child.FileRevisionId);
                        // A cache result of -1 is a miss; the child then falls through to the
                        // database query, which overwrites the -1.
                        if (child.FileItemId != -1)
                            continue;
                    }

                    revParam.Value = child.FileRevisionId;
                    child.FileItemId = mDataConn.ExecuteScalarInt64(conn, command);
                }
            }
            finally
            {
                command.Parameters.Clear();

                mDataConn.ReleaseCommand(conn, command);
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Reads a bare object of the requested kind by object id, choosing the table and the
        /// ObjectManager builder by type; a type not listed leaves both reader and result null. The
        /// reader is released before owners are resolved, so the connection has no open reader
        /// during CalculateRepOwner; the finally block releases reader and connection again on
        /// every path.
        /// </summary>
        internal object DoGetObject(RepId repId, ObjectType type, long objId)
        {
            CmDataReader reader = null;
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            object result = null;
            try
            {
                if(type == ObjectType.RepObject)
                {
                    reader = mDataConn.GetReaderFromQuery(
                        conn, @"SELECT  o.iobjid as iobjid, o.scomment as scomment, o.sname as sname, o.dtimestamp as dtimestamp, o.itype as itype, o.fidacl as fidacl, o.fidowner as fidowner
 FROM object o WHERE o.iobjid = " + objId.ToString());
                    result = ObjectManager.GetRepObject(repId, reader);
                }

                else if(type == ObjectType.Revision)
                {
                    reader = mDataConn.GetReaderFromQuery(
                        conn, @"SELECT  r.iobjid as iobjid, r.isize as isize, r.fiditem as fiditem, r.fidparentrevision as fidparentrevision, r.fidbranch as fidbranch, r.shash as shash, r.itype as itype, r.fidchangeset as fidchangeset 
  FROM revision r WHERE r.iobjid = " + objId.ToString());
                    result = ObjectManager.GetRevision(repId, reader);
                }

                else if(type == ObjectType.Item)
                {
                    reader = mDataConn.GetReaderFromQuery(
                        conn, @"SELECT  i.iobjid as iobjid, i.itype as itype 
 FROM item i WHERE i.iobjid = " + objId.ToString());
                    result = ObjectManager.GetItem(repId, reader);
                }

                else if(type == ObjectType.Branch)
                {
                    reader = mDataConn.GetReaderFromQuery(
                        conn, @"SELECT  b.iobjid as iobjid, b.sname as sname, b.fidparent as fidparent, b.ssmart as ssmart, b.ichangesetid as ichangesetid 
 FROM branch b WHERE b.iobjid = " + objId.ToString());
                    result = ObjectManager.GetBranch(repId, reader);
                }

                else if(type == ObjectType.Attribute)
                {
                    reader = mDataConn.GetReaderFromQuery(
                        conn, @"SELECT  a.iobjid as iobjid, a.sname as sname 
 FROM attribute a WHERE a.iobjid = " + objId.ToString());
                    result = ObjectManager.GetAttribute(repId, reader);
                }

                else if(type == ObjectType.AttributeRealization)
                {
                    reader = mDataConn.GetReaderFromQuery(
                        conn, @"SELECT  ar.iobjid as iobjid, ar.fidattribute as fidattribute, ar.fidsourceobject as fidsourceobject, ar.svalue as svalue 
  FROM attributerealizations ar WHERE ar.iobjid = " + objId.ToString());
                    result = ObjectManager.GetAttributeRealization(repId, reader);
                }

                else if(type == ObjectType.Link)
                {
                    reader = mDataConn.GetReaderFromQuery(
                        conn, @"SELECT  l.iobjid as iobjid, l.sname as sname 
 FROM link l WHERE iobjid = " + objId.ToString());
                    result = ObjectManager.GetLink(repId, reader);
                }

                else if(type == ObjectType.LinkRealization)
                {
                    reader = mDataConn.GetReaderFromQuery(
                        conn, @"SELECT  lr.iobjid as iobjid, lr.fidlink as fidlink, lr.fidsourceobject as fidsourceobject, lr.fiddestinationobject as fiddestinationobject 
  FROM linkrealization lr WHERE lr.iobjid = " + objId.ToString());
                    result = ObjectManager.GetLinkRealization(repId, reader);
                }

                else if(type == ObjectType.Marker)
                {
                    reader = mDataConn.GetReaderFromQuery(
                        conn, @"SELECT  m.iobjid as iobjid, m.sname as sname, m.fidchangeset 
 FROM marker m WHERE m.iobjid = " + objId.ToString());
                    result = ObjectManager.GetMarker(repId, reader);
                }

                else if(type == ObjectType.ChangeSet)
                {
                    reader = mDataConn.GetReaderFromQuery(
                        conn, @"SELECT  cs.iobjid as iobjid, cs.ichangesetid as ichangesetid, cs.fidbranch as fidbranch, cs.iparentid as iparentid, cs.scomplete as scomplete, cs.fidrootrevision as fidrootrevision 
  FROM changeset cs WHERE cs.iobjid = " + objId.ToString());
                    result = ObjectManager.GetChangeset(repId, reader);
                }

                mDataConn.ReleaseReader(reader);
                CalculateRepOwner(repId, conn, result);

                return result;
            }
            finally
            {
                mDataConn.ReleaseReader(reader);
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Returns the raw itype of the object row cast to ObjectType, or Unknown when CheckNull
        /// yields null for the scalar, as happens when the id has no row.
        /// </summary>
        public ObjectType GetObjectType(RepId repId, long objId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                object objType = ObjectManager.CheckNull(
                   mDataConn.ExecuteScalar(
                       conn, "SELECT itype FROM object where iobjid=" + objId.ToString()));

                if (objType == null)
                    return ObjectType.Unknown;

                return (ObjectType)Convert.ToInt32(objType);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Returns one entry per requested id, in the order of revIds; ids with no revision row
        /// give null entries. Cache hits go straight into the result, while rows read from the
        /// database are also kept in revInfos, so owners are resolved only for database reads.
        /// Example: ids [7, 8] with 7 cached: 7 comes from the cache, 8 is queried, and only 8 gets
        /// its owner computed.
        /// </summary>
        public virtual List<RevisionInfo> GetRevisionInfos(RepId repId, List<long> revIds)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            CmCommand command = mDataConn.CreateCommand(
                conn, EnumCommandType.cmdNormal);

            List<RevisionInfo> infos = new List<RevisionInfo>(revIds.Count);

            string revIdFieldName = "" + mDataConn.GetParametersNamePrefix() +
                    "id";

            string query = @"SELECT  r.iobjid as iobjid, r.isize as isize, r.fiditem as fiditem, r.fidparentrevision as fidparentrevision, r.fidbranch as fidbranch, r.shash as shash, r.itype as itype, r.fidchangeset as fidchangeset , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl 
 FROM object o, revision r WHERE o.iobjid = r.iobjid AND r.iobjid = " + revIdFieldName;

            List<RevisionInfo> revInfos = new List<RevisionInfo>();
            try
            {
                command.Parameters.Clear();

                IDataParameter revIdParam = command.CreateParameter();
                revIdParam.ParameterName = revIdFieldName;
                command.Parameters.Add(revIdParam);

                command.CommandText = query;

                // Cloud1 servers skip the local tree cache entirely, so every id is read from the
                // database there.
                Codice.CM.Data.TreeReader.Cache.Local.TreeLocalCache cache = Codice.CM.Server.ServerConf.Get().IsCloud1() ? null :
                    Codice.CM.Data.TreeReader.Cache.Local.TreeLocalCache.Get(mDataConn.Config, repId);

                for (int i = 0; i < revIds.Count; i++)
                {
                    long revId = revIds[i];

                    RevisionInfo revisionInfo;

                    if (cache != null)
                    {
                        revisionInfo = cache.GetRevisionInfo(revId);
                        if (revisionInfo != null)
                        {
                            infos.Add(revisionInfo);
                            continue;
                        }
                    }

                    revIdParam.Value = revId;

                    revisionInfo = ReadRepObject(repId,
                        conn, command, ObjectManager.GetRevisionInfo);

                    infos.Add(revisionInfo);
                    revInfos.Add(revisionInfo);
                }

                // Owners are resolved only after every read has finished on the shared command;
                // null entries for missing ids are skipped.
                foreach(RevisionInfo revInfo in revInfos)
                {
                    if(revInfo != null)
                        CalculateRepOwner(repId, conn, revInfo);
                }

                return infos;
            }
            finally
            {
                command.Parameters.Clear();

                mDataConn.ReleaseCommand(conn, command);
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Executes the caller's prepared command and builds an object from the first row only;
        /// with no row it returns default(T), which is null for reference types. The reader is
        /// closed here but the command stays with the caller, which is what lets batch loops run it
        /// again with a new parameter value.
        /// </summary>
        internal T ReadRepObject<T>(RepId repId, CmConnection conn,
            CmCommand command, HandleResultDelegate<T> builder)
        {
            CmDataReader reader = mDataConn.ExecuteReader(conn, command);

            T result = default(T);

            try
            {
                if (!reader.Read())
                    return result;

                result = builder(repId, reader);
                return result;
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Like ReadRepObject but builds one T for every row; no rows gives an empty list, never
        /// null.
        /// </summary>
        internal List<T> ReadRepObjects<T>(RepId repId, CmConnection conn,
            CmCommand command, HandleResultDelegate<T> builder)
        {
            CmDataReader reader = mDataConn.ExecuteReader(conn, command);

            List<T> result = new List<T>();

            try
            {
                while (reader.Read())
                    result.Add(builder(repId, reader));

                return result;
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Finds one link realization between a given source and destination object under a named
        /// link; if several rows match, only the first is built.
        /// </summary>
        public LinkRealizationInfo FindLinkRealization(
            RepId repId, long srcId, long dstId, string linkName)
        {
            string query = string.Format(
                @"SELECT  o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow , 
                lr.iobjid as iobjid, lr.fidlink as fidlink, lr.fidsourceobject as fidsourceobject, lr.fiddestinationobject as fiddestinationobject 
, l.sname as sname
              FROM linkrealization lr, link l, object o
              WHERE lr.fidlink = l.iobjid AND lr.iobjid = o.iobjid 
                    AND lr.fidsourceobject = {0} 
                    AND lr.fiddestinationobject = {1} 
                    AND l.sname = '{2}' ",
                    srcId,
                    dstId,
                    mDataConn.GetStringEscaped(linkName));

            return GetObjectForQuery<LinkRealizationInfo>(
                repId, query, ObjectManager.GetLinkRealizationInfo);
        }

        /// <summary>
        /// Uses the standard LinkRealizationInfo builder with the generic lookup below.
        /// </summary>
        public LinkRealizationInfo FindLinkRealizationInfoByObjectId(RepId repId, long objId)
        {
            return FindLinkRealizationInfoByObjectId<LinkRealizationInfo>(repId, objId, ObjectManager.GetLinkRealizationInfo);
        }

        /// <summary>
        /// Generic over the builder so the same query can feed any HandleResultDelegate that reads
        /// these columns; the link name is joined in as sname.
        /// </summary>
        internal T FindLinkRealizationInfoByObjectId<T>(RepId repId, long objId, HandleResultDelegate<T> builder)
        {
            string query = string.Format(@"SELECT  o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow , 
                lr.iobjid as iobjid, lr.fidlink as fidlink, lr.fidsourceobject as fidsourceobject, lr.fiddestinationobject as fiddestinationobject 
, l.sname as sname
              FROM linkrealization lr, link l, object o
              WHERE lr.fidlink = l.iobjid AND lr.iobjid = o.iobjid 
                    AND lr.iobjid = {0}",
                    objId);

            return GetObjectForQuery<T>(
                repId, query, builder);
        }

        /// <summary>
        /// Same filter as FindLinkRealization, but every matching row is returned instead of only
        /// the first.
        /// </summary>
        public List<LinkRealizationInfo> FindLinkRealizations(
            RepId repId, long srcId, long dstId, string linkName)
        {
            string query = string.Format(
                @"SELECT  o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow , 
                lr.iobjid as iobjid, lr.fidlink as fidlink, lr.fidsourceobject as fidsourceobject, lr.fiddestinationobject as fiddestinationobject 
, l.sname as sname
              FROM linkrealization lr, link l, object o
              WHERE lr.fidlink = l.iobjid AND lr.iobjid = o.iobjid 
                    AND lr.fidsourceobject = {0} 
                    AND lr.fiddestinationobject = {1} 
                    AND l.sname = '{2}' ",
                    srcId,
                    dstId,
                    mDataConn.GetStringEscaped(linkName));

            return GetListForQuery<LinkRealizationInfo>(
                repId, query, ObjectManager.GetLinkRealizationInfo);
        }

        /// <summary>
        /// Returns every realization of the named link that points at dstId, whatever its source
        /// object.
        /// </summary>
        public List<LinkRealizationInfo> FindLinkRealizationsToObj(
            RepId repId, long dstId, string lnkName)
        {
            string query = string.Format(
                @"SELECT  o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow , 
                lr.iobjid as iobjid, lr.fidlink as fidlink, lr.fidsourceobject as fidsourceobject, lr.fiddestinationobject as fiddestinationobject 
, l.sname as sname
              FROM linkrealization lr, link l, object o
              WHERE lr.fidlink = l.iobjid AND lr.iobjid = o.iobjid 
                    AND lr.fiddestinationobject = {0} 
                    AND l.sname = '{1}' ",
                    dstId,
                    mDataConn.GetStringEscaped(lnkName));

            return GetListForQuery<LinkRealizationInfo>(
                repId, query, ObjectManager.GetLinkRealizationInfo);
        }

        /// <summary>
        /// Looks up a link definition by escaped name; the first matching row is returned, or null
        /// when none matches.
        /// </summary>
        public LinkInfo FindLinkByName(RepId repId, string linkName)
        {
            string query = string.Format(
                @"SELECT  l.iobjid as iobjid, l.sname as sname , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow 
 FROM link l, object o WHERE l.iobjid = o.iobjid AND l.sname = '{0}'",
                  mDataConn.GetStringEscaped(linkName));

            return GetObjectForQuery<LinkInfo>(
                repId, query, ObjectManager.GetLinkInfo);
        }

        public LinkInfo FindLinkById(RepId repId, long linkId)
        {
            string query = string.Format(
               @"SELECT  l.iobjid as iobjid, l.sname as sname , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow 
 FROM link l, object o WHERE l.iobjid = o.iobjid AND l.iobjid = {0}",
                linkId);

            return GetObjectForQuery<LinkInfo>(
                repId, query, ObjectManager.GetLinkInfo);
        }

        /// <summary>
        /// Runs raw SQL on a repository connection, builds one T per row and releases the reader,
        /// and only then resolves owners for every element on the same connection. The time spent
        /// resolving owners is logged under UpdatePerf in milliseconds taken from
        /// Environment.TickCount; a start of 1000 and an end of 1450 logs 450 ms.
        /// </summary>
        internal List<T> GetListForQuery<T>(
            RepId repId,
            string query,
            HandleResultDelegate<T> resultDelegate)
        {
            List<T> result = new List<T>();

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmDataReader reader = mDataConn.ExecuteReader(conn, query);
                try
                {
                    while (reader.Read())
                    {
                        result.Add(
                            resultDelegate(repId, reader));
                    }
                }
                finally
                {
                    mDataConn.ReleaseReader(reader);
                }

                long tStart = Environment.TickCount;

                foreach (T obj in result)
                {
                    object objForSeid = obj;
                    CalculateRepOwner(repId, conn, objForSeid);
                }

                logUpdatePerf.DebugFormat(
                    "Datalayer-GetListForQuery - CalculateRepOwner {0} ms {1} objects",
                    (Environment.TickCount - tStart),
                    result.Count);

                return result;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Same flow as GetListForQuery, but the SqlParam list is bound first through
        /// BuildReaderWithParams. The parameters are cleared from the reader's own command before
        /// the reader is released.
        /// </summary>
        internal List<T> GetListForRepositoryParamsQuery<T>(
            RepId repId,
            string query,
            List<SqlParam> parameters,
            HandleResultDelegate<T> resultDelegate)
        {
            List<T> result = new List<T>();

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmDataReader reader = BuildReaderWithParams(
                    conn, query, parameters);

                try
                {
                    while (reader.Read())
                    {
                        result.Add(
                            resultDelegate(repId, reader));
                    }
                }
                finally
                {
                    reader.Command.Parameters.Clear();

                    mDataConn.ReleaseReader(reader);
                }

                foreach (T obj in result)
                {
                    object objForSeid = obj;
                    CalculateRepOwner(repId, conn, objForSeid);
                }

                return result;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Creates a fresh command, adds one parameter per SqlParam in list order and wraps it in a
        /// CmDataReader bound to the connection. DateTime values go through
        /// DataParam.AssignTimeStamp with the current provider, so the provider decides how
        /// timestamps are bound; any other value is assigned as it is.
        /// </summary>
        private CmDataReader BuildReaderWithParams(
            CmConnection conn,
            string query,
            List<SqlParam> parameters)
        {
            CmCommand command = mDataConn.CreateCommand(
                conn, EnumCommandType.cmdNormal);

            foreach (SqlParam param in parameters)
            {
                IDbDataParameter iparam = command.CreateParameter();
                iparam.ParameterName = param.Name;
                if (param.Value is DateTime)
                {
                    DataParam.AssignTimeStamp(
                         mDataConn.Provider, iparam, (DateTime)param.Value);
                }
                else
                {
                    iparam.Value = param.Value;
                }

                command.Parameters.Add(iparam);
            }

            command.CommandText = query;
            return new CmDataReader(conn, command, mDataConn);
        }

        /// <summary>
        /// Default overload: only the first row is read and the rest are left unread.
        /// </summary>
        internal T GetObjectForQuery<T>(
            RepId repId,
            string query,
            HandleResultDelegate<T> resultDelegate)
        {
            return GetObjectForQuery<T>(
                repId, query, resultDelegate, false);
        }

        /// <summary>
        /// Builds T from the first row only. Further rows stay unread unless bEnsureConsumeAllOuput
        /// is true, in which case ConsumeOutput reads them all before the reader is released.
        /// CalculateRepOwner is called with the result even when no row matched and the result is
        /// still default(T).
        /// </summary>
        internal T GetObjectForQuery<T>(
            RepId repId,
            string query,
            HandleResultDelegate<T> resultDelegate,
            bool bEnsureConsumeAllOuput)
        {
            T result = default(T);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmDataReader reader = mDataConn.ExecuteReader(conn, query);
                try
                {
                    if (reader.Read())
                    {
                        result = resultDelegate(repId, reader);
                    }

                    if (bEnsureConsumeAllOuput)
                    {
                        ConsumeOutput(reader);
                    }
                }
                finally
                {
                    mDataConn.ReleaseReader(reader);
                }

                CalculateRepOwner(repId, conn, result);

                return result;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Reads every remaining row and touches each column value, discarding it, so the whole
        /// result set is pulled through the reader.
        /// </summary>
        void ConsumeOutput(CmDataReader cmreader)
        {
            while (cmreader.Read())
            {
                for (int i = 0; i < cmreader.Reader.FieldCount; i++)
                {
                    object tmp = cmreader.Reader[i];
                }
            }
        }

        /// <summary>
        /// Wraps FindChangesetsByNumber for one number and returns null when nothing was found.
        /// </summary>
        public ChangesetInfo FindChangesetByNumber(RepId repId, long csNumber)
        {
            IList<ChangesetInfo> res = FindChangesetsByNumber(repId,
                new long[] { csNumber });

            if (res.Count == 0)
                return null;

            return res[0];
        }

        /// <summary>
        /// Looks up changesets by changeset number (ichangesetid), not by object id. The {0} in the
        /// template is replaced with the parameter name inside GetObjectsForKeysBySingleParameter.
        /// Numbers equal to -1 or without a row are dropped, so the result can be shorter than
        /// csetIds but keeps their order.
        /// </summary>
        public virtual List<ChangesetInfo> FindChangesetsByNumber(
            RepId repId, ICollection<long> csetIds)
        {
            string queryBase =
                @"SELECT  o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow , 
                cs.iobjid as iobjid, cs.ichangesetid as ichangesetid, cs.fidbranch as fidbranch, cs.iparentid as iparentid, cs.scomplete as scomplete, cs.fidrootrevision as fidrootrevision 
 FROM object o, changeset cs 
 WHERE  o.iobjid = cs.iobjid AND 
  cs.ichangesetid = {0}";

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                List<ChangesetInfo> csets = GetObjectsForKeysBySingleParameter(
                    repId, conn, queryBase, csetIds, ObjectManager.GetChangesetInfo);

                List<ChangesetInfo> resultCsets = new List<ChangesetInfo>();

                foreach (ChangesetInfo cset in csets)
                {
                    CalculateRepOwner(repId, conn, cset);
                    resultCsets.Add(cset);
                }

                return resultCsets;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        public ChangesetInfo FindChangesetByObjectId(RepId repId, long objId)
        {
            string query = string.Format(
                @"SELECT  o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow , 
                cs.iobjid as iobjid, cs.ichangesetid as ichangesetid, cs.fidbranch as fidbranch, cs.iparentid as iparentid, cs.scomplete as scomplete, cs.fidrootrevision as fidrootrevision 
 FROM object o, changeset cs 
 WHERE   o.iobjid = cs.iobjid AND  
  cs.iobjid = {0}",
                                    objId);

            return GetObjectForQuery<ChangesetInfo>(
                repId, query, ObjectManager.GetChangesetInfo);
        }

        /// <summary>
        /// Counts every changeset row in the repository; a null scalar is reported as 0.
        /// </summary>
        public int GetChangesetsCount(RepId repId)
        {
            string query = "SELECT COUNT(*) from changeset";

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                object count = ObjectManager.CheckNull(
                    mDataConn.ExecuteScalar(
                    conn, query));

                if (count == null)
                    return 0;

                return Convert.ToInt32(count);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Decides deletability through a chain of count queries, each of which vetoes on a
        /// positive count: changeset zero, child changesets, link realizations whose source is the
        /// changeset, interval links pointing at it, labels on it, and other branches whose head
        /// number is this one. The parent, label and branch checks use the changeset number, while
        /// the link checks use the changeset's object id (changeset.Id).
        /// </summary>
        public bool CanDeleteChangeset(RepId repId, long csetId)
        {
            ChangesetInfo changeset = FindChangesetByNumber(repId, csetId);
            // Thrown before the try block, so a missing changeset surfaces as CS_NOT_FOUND instead
            // of being wrapped as ERROR_EXECUTING_QUERY.
            if (changeset == null)
            {
                throw new CmException(
                    "CS_NOT_FOUND", csetId);
            }

            // The root changeset identified by InternalGuids.ChangesetZero can never be deleted,
            // whatever the counts would say.
            if (changeset.GUID == InternalGuids.ChangesetZero)
                return false;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                string query = string.Format(
                    "SELECT count(*) FROM changeset WHERE iparentid = {0}",
                    csetId);

                object res =
                    ObjectManager.CheckNull(
                        mDataConn.ExecuteScalar(conn, query));

                if (res != null && Convert.ToInt64(res) > 0)
                    return false;

                query = string.Format(
                    "SELECT count(*) FROM linkrealization WHERE fidsourceobject = {0}",
                    changeset.Id);

                res =
                    ObjectManager.CheckNull(
                    mDataConn.ExecuteScalar(conn, query));

                if (res != null && Convert.ToInt64(res) > 0)
                    return false;

                query = string.Format(
                    "SELECT count(*) FROM linkrealization lr, link l WHERE lr.fidlink = l.iobjid AND lr.fiddestinationobject = {0} AND l.sname = '{1}'",
                    changeset.Id,
                    "interval");

                res =
                    ObjectManager.CheckNull(
                    mDataConn.ExecuteScalar(conn, query));

                if (res != null && Convert.ToInt64(res) > 0)
                    return false;

                query = string.Format(
                    "SELECT count(*) FROM marker WHERE fidchangeset = {0}",
                    csetId);

                res =
                    ObjectManager.CheckNull(
                        mDataConn.ExecuteScalar(conn, query));

                if (res != null && Convert.ToInt64(res) > 0)
                    return false;

                // The changeset's own branch is excluded, so being the head of its own branch does
                // not block deletion; being the head of any other branch does.
                query = string.Format(
                    @"SELECT count(*) FROM branch WHERE ichangesetid = {0} AND 
                      iobjid != {1}",
                    csetId, changeset.BranchId);

                res =
                    ObjectManager.CheckNull(
                        mDataConn.ExecuteScalar(conn, query));

                if (res != null && Convert.ToInt64(res) > 0)
                    return false;

                return true;
            }
            catch (Exception ex)
            {
                throw new CmException(
                    "ERROR_EXECUTING_QUERY", "Unable to delete changeset",
                    ex.Message);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Finds a label by escaped name; the first matching row is returned, or null when none
        /// matches.
        /// </summary>
        public MarkerInfo FindMarkerByName(RepId repId, string markerName)
        {
            string query = string.Format(
                @"SELECT  m.iobjid as iobjid, m.sname as sname, m.fidchangeset , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment
 FROM marker m, object o WHERE m.iobjid = o.iobjid AND m.sname = '{0}'",
                        mDataConn.GetStringEscaped(markerName));

            return GetObjectForQuery<MarkerInfo>(
                repId, query, ObjectManager.GetMarkerInfo);
        }

        public MarkerInfo FindMarkerById(RepId repId, long markerId)
        {
            string query = string.Format(
               @"SELECT  m.iobjid as iobjid, m.sname as sname, m.fidchangeset , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment
 FROM marker m, object o WHERE m.iobjid = o.iobjid AND m.iobjid = {0}",
                                    markerId);

            return GetObjectForQuery<MarkerInfo>(
                repId, query, ObjectManager.GetMarkerInfo);
        }

        /// <summary>
        /// Returns the distinct values the named attribute holds across all objects, one string per
        /// value.
        /// </summary>
        public List<string> GetValuesForAttribute(
            RepId repId, string attributeName)
        {
            string query = string.Format(
                @"SELECT DISTINCT ar.svalue as svalue 
 FROM attribute a, attributerealizations ar WHERE ar.fidattribute = a.iobjid AND a.sname = '{0}'",
                        mDataConn.GetStringEscaped(attributeName));

            return GetListForQuery<string>(
                repId, query, ObjectManager.GetAttributeValue);
        }

        public AttributeInfo GetAttributeInfo(RepId repId, long attributeId)
        {
            string query = string.Format(
                @"SELECT  a.iobjid as iobjid, a.sname as sname , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow 
 FROM attribute a, object o WHERE o.iobjid = a.iobjid and a.iobjid = {0}",
                            attributeId);

            return GetObjectForQuery<AttributeInfo>(
                repId, query, ObjectManager.GetAttributeInfo);
        }

        /// <summary>
        /// Reads one attribute realization with the attribute's name joined in; the ACL and GUID
        /// columns are not selected for this shape.
        /// </summary>
        public AttributeRealizationInfo GetAttributeRealizationInfo(
            RepId repId, long attributeRealizationId)
        {
            string query = string.Format(
                @"SELECT  o.dtimestamp as dtimestamp, o.fidowner as fidowner, o.scomment as scomment, a.sname, 
                ar.iobjid as iobjid, ar.fidattribute as fidattribute, ar.fidsourceobject as fidsourceobject, ar.svalue as svalue 
 FROM attribute a, object o, attributerealizations ar 
 WHERE o.iobjid = ar.iobjid AND a.iobjid = ar.fidattribute AND
                      ar.iobjid = {0}",
                            attributeRealizationId);

            return GetObjectForQuery<AttributeRealizationInfo>(
                repId, query, ObjectManager.GetAttributeRealizationInfo);
        }

        public AttributeInfo GetAttributeInfo(RepId repId, string attributeName)
        {
            string query = string.Format(
                @"SELECT  a.iobjid as iobjid, a.sname as sname , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow 
 FROM attribute a, object o WHERE o.iobjid = a.iobjid and a.sname = '{0}'",
                        mDataConn.GetStringEscaped(attributeName));

            return GetObjectForQuery<AttributeInfo>(
                repId, query, ObjectManager.GetAttributeInfo);
        }

        /// <summary>
        /// Returns the first realization of one attribute on one object, or null when the object
        /// lacks it.
        /// </summary>
        public AttributeRealizationInfo FindAttributeRealizationForObject(
            RepId repId, long attributeId, long objectId)
        {
            string query = string.Format(
                @"SELECT  o.dtimestamp as dtimestamp, o.fidowner as fidowner, o.scomment as scomment, a.sname, 
                ar.iobjid as iobjid, ar.fidattribute as fidattribute, ar.fidsourceobject as fidsourceobject, ar.svalue as svalue 
 FROM attribute a, object o, attributerealizations ar 
 WHERE o.iobjid = ar.iobjid AND a.iobjid = ar.fidattribute AND
                      ar.fidsourceobject = {0} AND ar.fidattribute = {1}",
                        objectId,
                        attributeId);

            return GetObjectForQuery<AttributeRealizationInfo>(
                repId, query, ObjectManager.GetAttributeRealizationInfo);
        }

        /// <summary>
        /// Runs one query per object id and concatenates all matches without placeholders, so an
        /// object with no attributes contributes nothing and one with several contributes all of
        /// them.
        /// </summary>
        public List<AttributeRealizationInfo> FindAttributeRealizationForObjects(RepId repId,
            List<long> objectIds)
        {
            string queryBase =
                @"SELECT  o.dtimestamp as dtimestamp, o.fidowner as fidowner, o.scomment as scomment, a.sname, 
                ar.iobjid as iobjid, ar.fidattribute as fidattribute, ar.fidsourceobject as fidsourceobject, ar.svalue as svalue 
 FROM attribute a, object o, attributerealizations ar 
 WHERE o.iobjid = ar.iobjid AND a.iobjid = ar.fidattribute AND
                      ar.fidsourceobject = {0}";

            return DoFindAttributeRealizationForObjects(repId, queryBase, objectIds, false);
        }

        /// <summary>
        /// Filtered to one attribute name and run in fit mode: the result holds exactly one entry
        /// per object id, in order, with null where the object lacks the attribute.
        /// </summary>
        public List<AttributeRealizationInfo> FindAttributeRealizationForObjects(RepId repId,
           string attribute, List<long> objectIds)
        {
            string queryBase =
                @"SELECT  o.dtimestamp as dtimestamp, o.fidowner as fidowner, o.scomment as scomment, a.sname, 
                ar.iobjid as iobjid, ar.fidattribute as fidattribute, ar.fidsourceobject as fidsourceobject, ar.svalue as svalue 
 FROM attribute a, object o, attributerealizations ar 
 WHERE o.iobjid = ar.iobjid AND a.iobjid = ar.fidattribute AND a.sname = '" + mDataConn.GetStringEscaped(attribute) + "' AND " +
                 "ar.fidsourceobject = {0}";

            return DoFindAttributeRealizationForObjects(repId, queryBase, objectIds, true);
        }

        /// <summary>
        /// Shared loop for both overloads. The template's {0} is formatted with the prefixed srcobj
        /// parameter name, the command runs once per object id, and matches are merged through
        /// AddAttributeToResult; owners are resolved afterwards for non-null entries only.
        /// </summary>
        private List<AttributeRealizationInfo> DoFindAttributeRealizationForObjects(RepId repId, string query, List<long> objectIds,
            bool bFitResult)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            CmCommand command = mDataConn.CreateCommand(
                conn, EnumCommandType.cmdNormal);

            List<AttributeRealizationInfo> infos = new List<AttributeRealizationInfo>();

            string srcObjFieldName = "" + mDataConn.GetParametersNamePrefix() +
                "srcobj";

            query = string.Format(query, srcObjFieldName);

            try
            {
                command.Parameters.Clear();

                IDataParameter srcObjIdParam = command.CreateParameter();
                srcObjIdParam.ParameterName = srcObjFieldName;
                command.Parameters.Add(srcObjIdParam);

                command.CommandText = query;

                for (int i = 0; i < objectIds.Count; i++)
                {
                    srcObjIdParam.Value = objectIds[i];

                    IList attributeMatches = ReadRepObjects(repId,
                        conn, command, ObjectManager.GetAttributeRealizationInfo);

                    AddAttributeToResult(attributeMatches, infos, bFitResult);
                }

                foreach (object obj in infos)
                {
                    if (obj != null)
                        CalculateRepOwner(repId, conn, obj);
                }

                return infos;
            }
            finally
            {
                command.Parameters.Clear();

                mDataConn.ReleaseCommand(conn, command);
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Runs the attribute-and-value query once per value and appends every match, so a value
        /// with no realization adds nothing and duplicate values add their matches again.
        /// </summary>
        public List<AttributeRealizationInfo> FindAttributeRealizationForValues(RepId repId,
            string attribute, List<string> values)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            CmCommand command = mDataConn.CreateCommand(
                conn, EnumCommandType.cmdNormal);

            List<AttributeRealizationInfo> infos = new List<AttributeRealizationInfo>();

            string valueParameterName = "" + mDataConn.GetParametersNamePrefix() +
                                               "valueparam";

            string query = string.Format(@"SELECT  o.dtimestamp as dtimestamp, o.fidowner as fidowner, o.scomment as scomment, a.sname, 
                ar.iobjid as iobjid, ar.fidattribute as fidattribute, ar.fidsourceobject as fidsourceobject, ar.svalue as svalue 
 FROM attribute a, object o, attributerealizations ar 
 WHERE o.iobjid = ar.iobjid AND a.iobjid = ar.fidattribute AND a.sname = '" + mDataConn.GetStringEscaped(attribute) + "' AND " +
                                               "ar.svalue = {0}", valueParameterName);

            try
            {
                command.Parameters.Clear();

                IDataParameter valueParam = command.CreateParameter();
                valueParam.ParameterName = valueParameterName;
                command.Parameters.Add(valueParam);

                command.CommandText = query;

                for (int i = 0; i < values.Count; i++)
                {
                    valueParam.Value = values[i];

                    List<AttributeRealizationInfo> attributeMatches = ReadRepObjects(repId,
                        conn, command, ObjectManager.GetAttributeRealizationInfo);

                    infos.AddRange(attributeMatches);
                }

                foreach (object obj in infos)
                {
                    if (obj != null)
                        CalculateRepOwner(repId, conn, obj);
                }

                return infos;
            }
            finally
            {
                command.Parameters.Clear();

                mDataConn.ReleaseCommand(conn, command);
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Merges one object's matches into the result. In fit mode an empty match adds a single
        /// null and a non-empty match adds only its first element, keeping the result aligned
        /// one-to-one with the object ids; otherwise every match is appended. Example: ids [10, 11,
        /// 12] where 11 has none give [r10, null, r12] in fit mode and [r10, r12] otherwise.
        /// </summary>
        private void AddAttributeToResult(IList objects, IList<AttributeRealizationInfo> result, bool bFitResult)
        {
            if (objects == null || objects.Count == 0)
            {
                if (bFitResult)
                    result.Add(null);

                return;
            }

            foreach (AttributeRealizationInfo info in objects)
            {
                result.Add(info);

                if (bFitResult)
                    return;
            }
        }

        /// <summary>
        /// History is built by HistoryTreeData over the same connection, with this instance and the
        /// SEID cache.
        /// </summary>
        public HistoryBase[] GetRevisionHistory(RepId repId, long itemId)
        {
            HistoryTreeData data = new HistoryTreeData(mDataConn, this);
            return data.GetRevisionHistory(repId, itemId, mRepositorySeidCache);
        }

        /// <summary>
        /// Returns all labels ordered by name, with owners resolved by GetListForQuery.
        /// </summary>
        public List<MarkerInfo> GetMarkerList(RepId repId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                string query =
                    @"SELECT  m.iobjid as iobjid, m.sname as sname, m.fidchangeset , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment
 FROM marker m, object o WHERE m.iobjid = o.iobjid ORDER BY m.sname";

                return GetListForQuery<MarkerInfo>(
                    repId, query, ObjectManager.GetMarkerInfo);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Returns every branch ordered by parent id, then replaces names with full branch paths
        /// through BranchNameResolver, which reads parent links back through
        /// GetBranchNameResolverDatas.
        /// </summary>
        public List<BranchInfo> GetBranchInfoList(RepId repId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                string query =
                    @"SELECT  b.iobjid as iobjid, b.sname as sname, b.fidparent as fidparent, b.ssmart as ssmart, b.ichangesetid as ichangesetid , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow
 FROM branch b, object o WHERE o.iobjid = b.iobjid ORDER BY b.fidparent";

                List<BranchInfo> result = GetListForQuery<BranchInfo>(
                    repId, query, ObjectManager.GetBranchInfo);

                BranchNameResolver.ResolveBranchNames(
                    repId, result, this);

                return result;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Returns only the direct children of one branch, with short names as stored.
        /// </summary>
        public List<BranchInfo> GetChildBranches(RepId repId, long brId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                string query = string.Format(
                    @"SELECT  b.iobjid as iobjid, b.sname as sname, b.fidparent as fidparent, b.ssmart as ssmart, b.ichangesetid as ichangesetid , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow 
 FROM branch b, object o 
 WHERE o.iobjid = b.iobjid AND fidparent = {0} ORDER BY b.fidparent", brId);

                return GetListForQuery<BranchInfo>(
                    repId, query, ObjectManager.GetBranchInfo);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        public List<LinkInfo> GetLinkList(RepId repId)
        {
            string query =
                @"SELECT  l.iobjid as iobjid, l.sname as sname , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow 
 FROM link l, object o WHERE l.iobjid=o.iobjid ORDER BY l.sname";

            return GetListForQuery<LinkInfo>(
                repId, query, ObjectManager.GetLinkInfo);
        }

        /// <summary>
        /// Reads one item with its type, timestamp and owner; an unknown id gives null.
        /// </summary>
        public ItemInfo GetItemInfo(RepId repId, long itemId)
        {
            string query =
                @"SELECT  i.iobjid as iobjid, i.itype as itype , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner
 FROM item i, object o 
 WHERE i.iobjid=o.iobjid AND i.iobjid=" + itemId.ToString();

            return GetObjectForQuery<ItemInfo>(
                repId, query, ObjectManager.GetItemInfo);
        }

        /// <summary>
        /// Returns the revision an item has in one specific changeset, or null when the item was
        /// not changed there.
        /// </summary>
        public RevisionInfo GetRevisionInfoForItemAndChangeset(
            RepId repId, long itemId, long csetId)
        {
            string query = string.Format(
                @"SELECT  r.iobjid as iobjid, r.isize as isize, r.fiditem as fiditem, r.fidparentrevision as fidparentrevision, r.fidbranch as fidbranch, r.shash as shash, r.itype as itype, r.fidchangeset as fidchangeset , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl
 FROM revision r, object o 
 WHERE r.iobjid = o.iobjid AND
              r.fiditem = {0} AND r.fidchangeset = {1}", itemId, csetId);

            return GetObjectForQuery<RevisionInfo>(
                repId, query, ObjectManager.GetRevisionInfo);
        }

        /// <summary>
        /// Name resolution is done by LastItemNameResolver, with this instance passed as its data
        /// source.
        /// </summary>
        public string[] GetLastItemNames(RepId repId, long[] itemIds)
        {
            return LastItemNameResolver.GetLastItemNames(
                repId, itemIds, this);
        }

        /// <summary>
        /// The connection's ownership passes to ExecuteQuery, which releases it in its finally
        /// block.
        /// </summary>
        public DataSet ExecuteRepositoryQuery(RepId repId, string query)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            return ExecuteQuery(conn, query);
        }

        /// <summary>
        /// Runs against the repositories database rather than one repository's database; the
        /// connection is released in ExecuteQuery.
        /// </summary>
        public DataSet ExecuteRepositoriesQuery(string query)
        {
            CmConnection conn = mDataConn.GetRepositoriesConnection();
            return ExecuteQuery(conn, query);
        }

        /// <summary>
        /// Routes by the start of the trimmed, lower-cased text: a query beginning with select
        /// returns a DataSet, anything else is executed as a non-query and returns null. Example: "
        /// SELECT * FROM branch" returns a DataSet, while "UPDATE branch ..." returns null. Every
        /// failure is rewrapped as ERROR_EXECUTING_QUERY with the query text and the inner message.
        /// </summary>
        DataSet ExecuteQuery(CmConnection conn, string query)
        {
            try
            {
                if (query.ToLower().Trim().StartsWith("select"))
                {
                    return ExecuteDataSetRepositoryQuery(conn, query);
                }
                else
                {
                    ExecuteRepositoryAlterQuery(conn, query);
                    return null;
                }
            }
            catch (Exception ex)
            {
                throw new CmException(
                    "ERROR_EXECUTING_QUERY",
                    query, ex.Message);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Every non-SELECT statement is logged twice before it runs: as a warning to the Security
        /// logger and as info to the Query logger.
        /// </summary>
        void ExecuteRepositoryAlterQuery(CmConnection conn, string query)
        {
            ILog mailLog = LogManager.GetLogger("Security");

            string logText = "Alter Query: [{0}]";
            mailLog.WarnFormat(logText, query);
            logQuery.InfoFormat(logText, query);
            mDataConn.ExecuteNonQuery(conn, query);
        }

        /// <summary>
        /// Logs the query under Query, then fills a DataSet through DataConnection.GetDataSet from
        /// a command built on the given connection.
        /// </summary>
        DataSet ExecuteDataSetRepositoryQuery(CmConnection conn, string query)
        {
            logQuery.InfoFormat("Dataset Query: [{0}]", query);

            CmCommand command = mDataConn.CreateCommand(
                conn, EnumCommandType.cmdNormal);
            try
            {
                command.CommandText = query;
                return mDataConn.GetDataSet(command);
            }
            finally
            {
                command = null;
            }
        }

        /// <summary>
        /// Builds release diagram data for one stage of the date window; only stage 0 gets its
        /// Branches table rewritten with full branch paths.
        /// </summary>
        public SerializedBranchExplorerData GetReleaseDiagramInfo(
            RepId repId,
            DateTime start,
            DateTime end,
            int stage)
        {
            ReleaseDiagramQueryHelper queryHelper = new ReleaseDiagramQueryHelper(
                repId, start, end, mDataConn);

            SerializedBranchExplorerData res = queryHelper.GetStageInfo(
                stage, mRepositorySeidCache);

            if (stage == 0)
            {
                SolveBranchNames(repId, res.Tables["Branches"]);
            }

            return res;
        }

        /// <summary>
        /// Branch explorer data is built by BranchExplorerQuery with this repository's SEID cache
        /// and this instance as data source.
        /// </summary>
        public ServerBranchExplorerData GetBranchExplorer(
            RepId repId,
            DateTime start,
            DateTime end)
        {
            SeidCache cache = mRepositorySeidCache.GetCache(repId);
            return BranchExplorerQuery.GetBranchExplorer(
              mDataConn, repId, start, end, cache, this);
        }

        /// <summary>
        /// Works in two passes. The first pass indexes every row's name and parent, so parent
        /// lookups inside the table need no query; the second pass rewrites each BRNAME with the
        /// full path built by SolveBranch.
        /// </summary>
        void SolveBranchNames(RepId repId, DataTable dt)
        {
            Dictionary<long, String> brNames = new Dictionary<long, string>();
            Dictionary<long, long> brParents = new Dictionary<long, long>();

            foreach (DataRow row in dt.Rows)
            {
                long brId = Convert.ToInt64(row["BRID"]);
                string brName = Convert.ToString(row["BRNAME"]);
                long brParent = Convert.ToInt64(row["BRPARENT"]);

                brParents[brId] = brParent;
                brNames[brId] = brName;
            }

            foreach (DataRow row in dt.Rows)
            {
                long brId = Convert.ToInt64(row["BRID"]);
                row["BRNAME"] = SolveBranch(repId, brId, brNames, brParents);
            }
        }

        /// <summary>
        /// Builds a full branch path recursively, with a parent id of -1 marking a top-level
        /// branch. Parents missing from the dictionaries are fetched once with GetBranchInfo and
        /// stored for later rows. Example: main (id 5, parent -1) and task (id 7, parent 5) give
        /// "/main" and "/main/task".
        /// </summary>
        string SolveBranch(RepId repId, long brId,
            Dictionary<long, String> brNames,
            Dictionary<long, long> brParents)
        {
            long parent = brParents[brId];
            string name = brNames[brId];

            if (parent == -1)
                return "/" + name;

            if (!brNames.ContainsKey(parent))
            {
                BranchInfo parBrInfo = GetBranchInfo(repId, parent);
                brNames[parent] = parBrInfo.Name;
                brParents[parent] = parBrInfo.ParentBranchId;
            }

            return SolveBranch(repId, parent, brNames, brParents) +
                "/" + name;
        }

        /// <summary>
        /// Reads extended info for one object; only RepObject and Revision are handled, and any
        /// other type returns null. Like DoGetObject, the reader is released before owners are
        /// resolved, and released again in the finally block.
        /// </summary>
        private object GetObjectInfo(RepId repId, long objid, ObjectType type)
        {
            CmDataReader reader = null;
            object res = null;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                switch (type)
                {
                    case ObjectType.RepObject:
                        reader = mDataConn.GetReaderFromQuery(
                            conn, @"SELECT  o.iobjid as iobjid, o.scomment as scomment, o.sname as sname, o.dtimestamp as dtimestamp, o.itype as itype, o.fidacl as fidacl, o.fidowner as fidowner
 FROM object o WHERE o.iobjid = " + objid.ToString());
                        res = ObjectManager.GetRepObjectInfo(repId, reader);
                        break;

                    case ObjectType.Revision:
                        string query = string.Format(
                                @"SELECT  r.iobjid as iobjid, r.isize as isize, r.fiditem as fiditem, r.fidparentrevision as fidparentrevision, r.fidbranch as fidbranch, r.shash as shash, r.itype as itype, r.fidchangeset as fidchangeset , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl 
 FROM object o, revision r WHERE o.iobjid = r.iobjid AND r.iobjid = {0}", objid);

                        reader = mDataConn.GetReaderFromQuery(conn, query);
                        res = ObjectManager.GetRevisionInfo(repId, reader);
                        break;
                }

                mDataConn.ReleaseReader(reader);
                CalculateRepOwner(repId, conn, res);
                return res;
            }
            finally
            {
                mDataConn.ReleaseReader(reader);
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Replaces the id-only source and destination of each link realization with full object
        /// info, and removes realizations whose source or destination cannot be read. A lookup that
        /// throws counts as missing. The list is walked backwards so RemoveAt never shifts entries
        /// still to be visited.
        /// </summary>
        private void ResolveLinkObjects(
            RepId repId, IList result, ObjectType type)
        {
            for (int i = result.Count - 1; i >= 0; i--)
            {
                LinkRealizationInfo realization = result[i] as LinkRealizationInfo;
                long srcId = realization.SourceObject.Id;
                try
                {
                    realization.SourceObject = (RepObjectInfo)GetObjectInfo(repId, srcId, type);
                }
                catch
                {
                    realization.SourceObject = null;
                }

                if (realization.SourceObject == null)
                {
                    mLogSql.ErrorFormat("The object {0} doesn't exist on " +
                        "database although is referenced by " +
                        "linkrealization {1} as source",
                        srcId, realization.Id);

                    result.RemoveAt(i);
                    continue;
                }

                long dstId = realization.DestinationObject.Id;
                try
                {
                    realization.DestinationObject =
                        (RepObjectInfo)GetObjectInfo(repId, dstId, type);
                }
                catch
                {
                    realization.DestinationObject = null;
                }

                if (realization.DestinationObject == null)
                {
                    mLogSql.ErrorFormat("The object {0} doesn't exist " +
                        "on database although is referenced by linkrealization {1} " +
                        "as destination",
                        dstId, realization.Id);

                    result.RemoveAt(i);
                    continue;
                }
            }
        }

        /// <summary>
        /// Resolves the changesets referenced by merge links in a fixed order. Interval merges
        /// first get their base and real source from FillBaseAndSourceInIntervalMerges, because
        /// that rewrites SourceObject.Id. Then every referenced id is read in one batch, each
        /// reference is swapped for the extended changeset, and merges with a missing changeset are
        /// dropped. Owners and branch names come last.
        /// </summary>
        internal void ResolveLinkedChangesetsObjects(RepId repId, IList result)
        {
            FillBaseAndSourceInIntervalMerges(repId, result);

            List<long> linkedCsetIds = GetChangesetIdsFromMergeLinkRealizations(result);

            // The dictionary is null only when no ids were collected, which requires an empty
            // result, so the loop below never meets a null dictionary.
            Dictionary<long, ChangesetExtendedInfo> linkedCsetsIndexedById =
                ReadChangesetsExtendedIndexedById(repId, linkedCsetIds);

            for (int i = result.Count - 1; i >= 0; i--)
            {
                MergeLinkRealizationInfo realization = result[i] as MergeLinkRealizationInfo;

                if (realization.BaseObject != null &&
                    !SolveLinkedChangeset(
                        ref realization.BaseObject, realization.Id, linkedCsetsIndexedById, "start of interval"))
                {
                    result.RemoveAt(i);
                    continue;
                }

                if (!SolveLinkedChangeset(
                    ref realization.SourceObject, realization.Id, linkedCsetsIndexedById, "source"))
                {
                    result.RemoveAt(i);
                    continue;
                }

                if (!SolveLinkedChangeset(
                    ref realization.DestinationObject, realization.Id, linkedCsetsIndexedById, "destination"))
                {
                    result.RemoveAt(i);
                    continue;
                }

                // Owners are computed per merge after all three references were swapped for full
                // changeset objects.
                CalculateChangesetOwners(repId, realization);
            }

            // Null or empty means there is nothing to name, so branch resolution is skipped.
            if (linkedCsetsIndexedById == null || linkedCsetsIndexedById.Count == 0)
                return;

            ResolveBranchesForExtendedChangesets(
                repId, linkedCsetsIndexedById.Values);
        }

        /// <summary>
        /// Swaps the caller's id-only reference for the extended changeset through ref. A missing
        /// or null entry is logged with the merge id and role and returns false, so the caller
        /// removes that merge.
        /// </summary>
        bool SolveLinkedChangeset(ref RepObjectInfo cset, long mergeId, Dictionary<long, ChangesetExtendedInfo> indexedCsetIds, string errorLogMsg)
        {
            ChangesetExtendedInfo cInfo;
            if (indexedCsetIds.TryGetValue(cset.Id, out cInfo) && cInfo != null)
            {
                cset = cInfo;
                return true;
            }

            mLogSql.ErrorFormat("The object {0} doesn't exist on " +
                "database although is referenced by linkrealization {1} " +
                "as {2}",
                cset.Id, mergeId, errorLogMsg);

            return false;
        }

        /// <summary>
        /// For interval merges the SourceObject id points at another link realization; its own
        /// source becomes the merge's BaseObject and its destination becomes the new source id.
        /// Example: a source id of 900 whose linkrealization row holds source 100 and destination
        /// 120 gives base 100 and source 120. A merge whose row is missing keeps its original
        /// source and no base.
        /// </summary>
        void FillBaseAndSourceInIntervalMerges(RepId repId, IList merges)
        {
            List<MergeLinkRealizationInfo> intervalMerges = new List<MergeLinkRealizationInfo>();
            foreach (MergeLinkRealizationInfo merge in merges)
            {
                if (IsIntervalMerge(merge))
                    intervalMerges.Add(merge);
            }

            if (intervalMerges.Count == 0)
                return;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmCommand command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
                string idFieldName = "" + mDataConn.GetParametersNamePrefix() + "id";
                string query = string.Format(
                        @"SELECT fidsourceobject, fiddestinationobject 
 FROM linkrealization 
 WHERE iobjid = {0}", idFieldName);

                try
                {
                    command.Parameters.Clear();

                    IDataParameter idParam = command.CreateParameter();
                    idParam.ParameterName = idFieldName;
                    command.Parameters.Add(idParam);

                    command.CommandText = query;

                    foreach (MergeLinkRealizationInfo merge in intervalMerges)
                    {
                        idParam.Value = merge.SourceObject.Id;
                        CmDataReader reader = mDataConn.ExecuteReader(conn, command);
                        try
                        {
                            if (reader.Read())
                            {
                                merge.BaseObject = new RepObjectInfo(reader.GetIntId(0));
                                merge.SourceObject.Id = reader.GetIntId(1);
                            }
                        }
                        finally
                        {
                            reader.Close();
                        }
                    }
                }
                finally
                {
                    command.Parameters.Clear();
                    mDataConn.ReleaseCommand(conn, command);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Borrows a connection per merge to resolve the owners of its base (when present), source
        /// and destination changesets.
        /// </summary>
        private void CalculateChangesetOwners(RepId repId, MergeLinkRealizationInfo merge)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                if (merge.BaseObject != null)
                    CalculateRepOwner(repId, conn, merge.BaseObject);
                CalculateRepOwner(repId, conn, merge.SourceObject);
                CalculateRepOwner(repId, conn, merge.DestinationObject);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Collects base, source and destination ids from every merge; ids can repeat, and
        /// ReadChangesetsExtendedIndexedById reads each distinct id only once.
        /// </summary>
        List<long> GetChangesetIdsFromMergeLinkRealizations(IList list)
        {
            List<long> linkedCsetIds = new List<long>();

            for (int i = list.Count - 1; i >= 0; i--)
            {
                MergeLinkRealizationInfo realization = list[i] as MergeLinkRealizationInfo;

                if (realization.BaseObject != null)
                    linkedCsetIds.Add(realization.BaseObject.Id);

                linkedCsetIds.Add(realization.SourceObject.Id);
                linkedCsetIds.Add(realization.DestinationObject.Id);
            }
            return linkedCsetIds;
        }

        /// <summary>
        /// Interval merges are recognised only by these two link names; any other name is treated
        /// as a plain merge.
        /// </summary>
        private bool IsIntervalMerge(MergeLinkRealizationInfo merge)
        {
            return merge.LinkName == "intervalcherrypick" ||
                merge.LinkName == "intervalcherrypicksubtractive";
        }

        /// <summary>
        /// Replaces each attribute realization's id-only source with full object info; realizations
        /// whose source cannot be read, or whose lookup throws, are logged and removed, walking
        /// backwards so removals do not skip entries.
        /// </summary>
        private void ResolveAttributeObjects(RepId repId, IList result)
        {
            for (int i = result.Count - 1; i >= 0; i--)
            {
                AttributeRealizationInfo realization = result[i] as AttributeRealizationInfo;
                long srcId = realization.SourceObject.Id;
                try
                {
                    realization.SourceObject = (RepObjectInfo)GetObjectInfo(
                        repId, srcId, ObjectType.RepObject);
                }
                catch
                {
                    realization.SourceObject = null;
                }

                if (realization.SourceObject == null)
                {
                    mLogSql.ErrorFormat("The attribute with Id {0} doesn't exist " +
                                        "on database although is referenced by " +
                                        "attributerealization {1}",
                            srcId, realization.Id);

                    result.RemoveAt(i);
                    continue;
                }
            }
        }

        /// <summary>
        /// Replaces the id-only directory revision of each removed realization with full revision
        /// info; entries whose revision cannot be read are logged and removed.
        /// </summary>
        private void ResolveRemoveObjects(
            RepId repId, IList result)
        {
            for (int i = result.Count - 1; i >= 0; i--)
            {
                RemovedRealizationInfo realization = result[i] as RemovedRealizationInfo;

                long dirRevId = realization.DirRev.Id;
                try
                {
                    realization.DirRev = (RevisionInfo)GetObjectInfo(repId, realization.DirRev.Id, ObjectType.Revision);
                }
                catch
                {
                    realization.DirRev = null;
                }

                if (realization.DirRev == null)
                {
                    mLogSql.ErrorFormat("The directory revision {0} doesn't exist " +
                        "on database although is referenced by " +
                        "moverealization {1}",
                            dirRevId, realization.Id);

                    result.RemoveAt(i);
                    continue;
                }
            }
        }

        /// <summary>
        /// Resolves source and destination directory revisions of each move; when the source is
        /// missing the entry is removed before the destination is even queried.
        /// </summary>
        private void ResolveMoveObjects(
            RepId repId, IList result)
        {
            for (int i = result.Count - 1; i >= 0; i--)
            {
                MoveRealizationInfo realization = result[i] as MoveRealizationInfo;

                long srcDirRevId = realization.SrcDirRev.Id;
                try
                {
                    realization.SrcDirRev = (RevisionInfo)GetObjectInfo(repId, realization.SrcDirRev.Id, ObjectType.Revision);
                }
                catch
                {
                    realization.SrcDirRev = null;
                }

                if (realization.SrcDirRev == null)
                {
                    mLogSql.ErrorFormat("The directory revision {0} doesn't exist " +
                        "on database although is referenced by " +
                        "moverealization {1} as source",
                            srcDirRevId, realization.Id);

                    result.RemoveAt(i);
                    continue;
                }

                long dstDirRevId = realization.DstDirRev.Id;
                try
                {
                    realization.DstDirRev = (RevisionInfo)GetObjectInfo(repId, realization.DstDirRev.Id, ObjectType.Revision);
                }
                catch
                {
                    realization.DstDirRev = null;
                }

                if (realization.DstDirRev == null)
                {
                    mLogSql.ErrorFormat("The directory revision {0} doesn't exist " +
                        "on database although is referenced by " +
                        "moverealization {1} as destination",
                            dstDirRevId, realization.Id);

                    result.RemoveAt(i);
                    continue;
                }
            }
        }

        /// <summary>
        /// Turns plain changesets into extended ones that carry a full branch name. Distinct branch
        /// ids are gathered first (the dictionary serves as a set) so each branch name is resolved
        /// once. A branch whose name cannot be resolved leaves BranchName null. The returned
        /// ArrayList replaces the original list for the caller.
        /// </summary>
        private IList ConvertChangesetsToExtended(
            RepId repId, IList changesets)
        {
            Dictionary<long, object> brIds = new Dictionary<long, object>();
            foreach (ChangesetInfo info in changesets)
            {
                if (!brIds.ContainsKey(info.BranchId))
                    brIds.Add(info.BranchId, null);
            }

            Dictionary<long, string> brNamesById = BranchNameResolver.GetFullBranchNamesByBrId(
                repId, brIds.Keys, this);

            ArrayList list = new ArrayList();

            foreach (ChangesetInfo info in changesets)
            {
                 ChangesetExtendedInfo extInfo = new ChangesetExtendedInfo();

                extInfo.BranchId = info.BranchId;
                brNamesById.TryGetValue(info.BranchId, out extInfo.BranchName);
                extInfo.ChangesetId = info.ChangesetId;
                extInfo.ParentId = info.ParentId;
                extInfo.bIsComplete = info.bIsComplete;
                extInfo.Comment = info.Comment;
                extInfo.FIdAcl = info.FIdAcl;
                extInfo.FIdOwner = info.FIdOwner;
                extInfo.Id = info.Id;
                extInfo.Owner = info.Owner;
                extInfo.RepId = info.RepId;
                extInfo.UtcTimeStamp = info.UtcTimeStamp;
                extInfo.GUID = info.GUID;
                extInfo.RootRevId = info.RootRevId;

                list.Add(extInfo);
            }

            return list;
        }

        /// <summary>
        /// Resolves full branch names for a batch of extended changesets with one resolver call;
        /// null entries, left by ids that were not found, are skipped in both passes.
        /// </summary>
        private void ResolveBranchesForExtendedChangesets(
            RepId repId, IEnumerable<ChangesetExtendedInfo> csets)
        {
            System.Collections.Generic.HashSet<long> brIds =
                new System.Collections.Generic.HashSet<long>();

            foreach (ChangesetExtendedInfo csetInfo in csets)
            {
                if (csetInfo != null)
                    brIds.Add(csetInfo.BranchId);
            }

            Dictionary<long, string> brNamesById = BranchNameResolver.GetFullBranchNamesByBrId(
                repId, brIds, this);

            foreach (ChangesetExtendedInfo csetInfo in csets)
            {
                if (csetInfo != null)
                    brNamesById.TryGetValue(csetInfo.BranchId, out csetInfo.BranchName);
            }
        }

        /// <summary>
        /// Resolves full branch names for extended labels in one batch; labels whose branch is not
        /// resolved keep a null name.
        /// </summary>
        private void ResolveExtendedMarkerBranchName(
            RepId repId, IList markers)
        {
            System.Collections.Generic.HashSet<long> brIds =
                new System.Collections.Generic.HashSet<long>();

            foreach (MarkerExtendedInfo mrkInfo in markers)
            {
                brIds.Add(mrkInfo.BranchId);
            }

            Dictionary<long, string> brNamesById = BranchNameResolver.GetFullBranchNamesByBrId(
                repId, brIds, this);

            foreach (MarkerExtendedInfo mrkInfo in markers)
            {
                brNamesById.TryGetValue(mrkInfo.BranchId, out mrkInfo.BranchName);
            }
        }

        /// <summary>
        /// Runs one branch-entry query per secured path.
        /// </summary>
        private void ResolveSecuredPathBranches(RepId repId, IList result)
        {
            foreach (ExtendedSecuredPathInfo secPath in result)
            {
                ResolveSecuredPathBranches(repId, secPath);
            }
        }

        /// <summary>
        /// Loads the branch entries of one secured path and fills parallel BrIds and BrNames
        /// arrays. Both arrays are created before the empty check, so a path without entries ends
        /// with zero-length arrays rather than null.
        /// </summary>
        private void ResolveSecuredPathBranches(RepId repId, ExtendedSecuredPathInfo secPath)
        {
            string query = string.Format(
                @"SELECT  spb.ibranchentryid as ibranchentryid, spb.fidsecuredpath as fidsecuredpath, spb.fidbranch as fidbranch 
 FROM securedpathbranchentry spb WHERE spb.fidsecuredpath = {0}",
                                    secPath.Id);

            List<SecuredPathBranchEntry> secPathBrEntries =
                GetListForRepositoryParamsQuery<SecuredPathBranchEntry>(
                            repId,
                            query,
                            new List<SqlParam>(),
                            ObjectManager.GetSecuredPathBranchEntries);

            secPath.BrIds = new long[secPathBrEntries.Count];
            secPath.BrNames = new string[secPathBrEntries.Count];

            if (secPathBrEntries.Count == 0)
                return;

            for (int i = 0; i < secPathBrEntries.Count; i++)
            {
                secPath.BrIds[i] = secPathBrEntries[i].BranchId;
            }

            Dictionary<long, string> brNamesById = BranchNameResolver.GetFullBranchNamesByBrId(
                repId, secPath.BrIds, this);

            for (int i = 0; i < secPath.BrIds.Length; i++)
            {
                brNamesById.TryGetValue(secPath.BrIds[i], out secPath.BrNames[i]);
            }
        }

        /// <summary>
        /// Runs the single-parameter query once per key on the caller's connection, skipping -1
        /// keys and keys without a row. The command is released here, but the connection remains
        /// the caller's to release.
        /// </summary>
        private List<ChangesetInfo> GetObjectsForKeysBySingleParameter(
            RepId repId,
            CmConnection conn,
            string query,
            ICollection<long> keys,
            HandleResultDelegate<ChangesetInfo> builder)
        {
            List<ChangesetInfo> list =
                new List<ChangesetInfo>();

            CmCommand command = mDataConn.CreateCommand(
                conn, EnumCommandType.cmdNormal);

            string idFieldName = "" + mDataConn.GetParametersNamePrefix() +
                "id";

            query = string.Format(query, idFieldName);

            try
            {
                command.Parameters.Clear();

                IDataParameter idParam = command.CreateParameter();
                idParam.ParameterName = idFieldName;
                command.Parameters.Add(idParam);

                command.CommandText = query;

                foreach (long key in keys)
                {
                    if (key == -1)
                        continue;

                    idParam.Value = key;

                    ChangesetInfo changeset = ReadRepObject(
                        repId, conn, command, builder);

                    if (changeset != null)
                        list.Add(changeset);
                }
            }
            finally
            {
                command.Parameters.Clear();

                mDataConn.ReleaseCommand(conn, command);
            }

            return list;
        }

        /// <summary>
        /// Feeds BranchNameResolver: for each branch id it reads the parent id and short name. Ids
        /// with no branch row are skipped, so the result can be shorter than brIds.
        /// </summary>
        public virtual List<IBranchNameResolverData> GetBranchNameResolverDatas(RepId repId, ICollection<long> brIds)
        {
            List<IBranchNameResolverData> brData = new List<IBranchNameResolverData>();

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmCommand command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
                try
                {
                    command.Parameters.Clear();
                    string idFieldName = "" + mDataConn.GetParametersNamePrefix() + "id";
                    IDataParameter idParam = DataParam.CreateParam(command, idFieldName);

                    command.CommandText = string.Format(
                        "SELECT fidparent, sname FROM branch b WHERE b.iobjid = {0}", idFieldName);


                    foreach (long brId in brIds)
                    {
                        idParam.Value = brId;
                        CmDataReader reader = mDataConn.ExecuteReader(conn, command);
                        try
                        {
                            if (!reader.Read())
                                continue;

                            brData.Add(
                                new BranchNameResolver.Data(
                                    brId,
                                    reader.GetIntId(0), reader.Reader.GetString(1)));
                        }
                        finally
                        {
                            mDataConn.ReleaseReader(reader);
                        }
                    }
                }
                finally
                {
                    command.Parameters.Clear();
                    mDataConn.ReleaseCommand(conn, command);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            return brData;
        }

        /// <summary>
        /// Runs a generic query and then post-processes the rows by object type, resolving linked
        /// objects, changesets, branch names or secured path branches. For changeset queries the
        /// result list is replaced by the extended copy; types without a case are returned as read.
        /// </summary>
        public IList GetObjectsForRepositoryQuery(RepId repId, Query query)
        {
            IList result = GetObjectsForQuery(repId, query);

            switch (query.ObjectType)
            {
                case EnumQueryObjectType.Link:
                    ResolveLinkObjects(repId, result, ObjectType.RepObject);
                    break;

                case EnumQueryObjectType.Merge:
                    ResolveLinkedChangesetsObjects(repId, result);
                    break;

                case EnumQueryObjectType.Attribute:
                    ResolveAttributeObjects(repId, result);
                    break;

                case EnumQueryObjectType.MoveRealization:
                    ResolveMoveObjects(repId, result);
                    break;

                case EnumQueryObjectType.RemovedRealization:
                    ResolveRemoveObjects(repId, result);
                    break;

                case EnumQueryObjectType.Branch:
                    BranchNameResolver.ResolveBranchNames(repId, result, this);
                    break;

                case EnumQueryObjectType.Changeset:
                    result = ConvertChangesetsToExtended(repId, result);
                    break;

                case EnumQueryObjectType.Marker:
                    ResolveExtendedMarkerBranchName(repId, result);
                    break;

                case EnumQueryObjectType.SecuredPath:
                    ResolveSecuredPathBranches(repId, result);
                    break;
            }

            return result;
        }

        /// <summary>
        /// A branch query whose single Guid predicate holds a GUID list is answered directly by
        /// GUID lookups. Every other query is turned into SQL and parameters by SqlForm, which
        /// escapes strings through the DataConnection, and is then run with the builder that
        /// matches the object type.
        /// </summary>
        private IList GetObjectsForQuery(RepId repId, Query query)
        {
            if (IsBranchesForGuidsQuery(query))
            {
                return GetBranchesForGuidsQuery(repId, GetGuids(query));
            }

            SqlForm form = new SqlForm(query,
                mDataConn.GetParametersNamePrefix(),
                new EscapeString(mDataConn.GetStringEscaped));

            string queryString = form.Query;
            // Rewrites the generated SQL through ModuleQueryConverter when the connection needs
            // module conversion, using the connection's module separator.
            if (mDataConn.IsModuleConversionNeeded)
                queryString = ModuleQueryConverter.ConvertWithSubSelect(
                    repId, form.Query, mDataConn.ModuleSeparator);

            switch (query.ObjectType)
            {
                case EnumQueryObjectType.Revision:
                    return GetListForRepositoryParamsQuery<RevisionInfo>(
                        repId, queryString, form.SqlParams,
                        ObjectManager.GetRevisionInfo);

                case EnumQueryObjectType.Branch:
                    return GetListForRepositoryParamsQuery<BranchInfo>(
                       repId, queryString, form.SqlParams,
                       ObjectManager.GetBranchInfo);

                case EnumQueryObjectType.Marker:
                    return GetListForRepositoryParamsQuery<MarkerExtendedInfo>(
                       repId, queryString, form.SqlParams,
                       ObjectManager.GetMarkerExtendedInfo);

                case EnumQueryObjectType.AttributeEntity:
                    return GetListForRepositoryParamsQuery<AttributeInfo>(
                      repId, queryString, form.SqlParams,
                      ObjectManager.GetAttributeInfo);

                case EnumQueryObjectType.LinkEntity:
                    return GetListForRepositoryParamsQuery<LinkInfo>(
                      repId, queryString, form.SqlParams,
                      ObjectManager.GetLinkInfo);

                case EnumQueryObjectType.Changeset:
                case EnumQueryObjectType.Shelve:
                    return GetListForRepositoryParamsQuery<ChangesetInfo>(
                        repId, queryString, form.SqlParams,
                        ObjectManager.GetChangesetInfo);

                case EnumQueryObjectType.User:
                    return GetListForRepositoryParamsQuery<SEID>(
                      repId, queryString, form.SqlParams,
                      ObjectManager.GetSeid);

                case EnumQueryObjectType.Link:
                    return GetListForRepositoryParamsQuery<LinkRealizationInfo>(
                         repId, queryString, form.SqlParams,
                        ObjectManager.GetLinkRealizationInfo);

                case EnumQueryObjectType.Merge:
                    return GetListForRepositoryParamsQuery<MergeLinkRealizationInfo>(
                         repId, queryString, form.SqlParams,
                        ObjectManager.GetMergeLinkRealizationInfo);

                case EnumQueryObjectType.Attribute:
                    return GetListForRepositoryParamsQuery<AttributeRealizationInfo>(
                         repId, queryString, form.SqlParams,
                        ObjectManager.GetAttributeRealizationInfo);

                case EnumQueryObjectType.RemovedRealization:
                    return GetListForRepositoryParamsQuery<RemovedRealizationInfo>(
                         repId, queryString, form.SqlParams,
                        ObjectManager.GetRemovedRealizationInfo);

                case EnumQueryObjectType.MoveRealization:
                    return GetListForRepositoryParamsQuery<MoveRealizationInfo>(
                         repId, queryString, form.SqlParams,
                        ObjectManager.GetMoveRealizationInfo);

                case EnumQueryObjectType.ReplicationSource:
                    return GetListForRepositoryParamsQuery<ReplicationSourceInfo>(
                              repId, queryString, form.SqlParams,
                              ObjectManager.GetReplicationSourceInfo);

                case EnumQueryObjectType.ReplicationLog:
                    return GetListForRepositoryParamsQuery<ReplicationLogEntryInfo>(
                              repId, queryString, form.SqlParams,
                              ObjectManager.GetReplicationLogInfo);

                case EnumQueryObjectType.Review:
                    List<ReviewInfo> reviews = GetListForRepositoryParamsQuery<ReviewInfo>(
                              repId, queryString, form.SqlParams,
                              ObjectManager.GetReviewInfo);

                    FillReviewAssigneeId(repId, reviews);
                    FillReviewAssignee(repId, reviews);

                    return reviews;

                case EnumQueryObjectType.ReviewComment:
                    return GetListForRepositoryParamsQuery<ReviewCommentInfo>(
                              repId, queryString, form.SqlParams,
                              ObjectManager.GetReviewCommentInfo);

                case EnumQueryObjectType.ChangeReviewComment:
                    return GetListForRepositoryParamsQuery<CodeReviewCommentInfo>(
                              repId, queryString, form.SqlParams,
                              ObjectManager.GetCodeReviewCommentInfo);

                case EnumQueryObjectType.SecuredPath:
                    return GetListForRepositoryParamsQuery<ExtendedSecuredPathInfo>(
                              repId, queryString, form.SqlParams,
                              ObjectManager.GetSecuredPathInfo);
            }

            // Object types without a case here produce a null list.
            return null;
        }

        /// <summary>
        /// Sets FIdAssignee of each review to its reviewer's user id, running one scalar query per
        /// review on a single command whose user-type parameter is fixed to
        /// ReviewUserType.Reviewer. An empty list returns before any connection is taken.
        /// </summary>
        internal virtual void FillReviewAssigneeId(RepId repId, List<ReviewInfo> reviews)
        {
            if (reviews.Count == 0)
                return;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmCommand command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
                try
                {
                    string reviewIdFieldName = mDataConn.GetParametersNamePrefix() + "reviewId";
                    string reviewUserTypeFieldName = mDataConn.GetParametersNamePrefix() + "type";
                    command.CommandText =
                        "SELECT fiduser FROM reviewuser" +
                        " WHERE fidreview=" + reviewIdFieldName + " AND itype=" + reviewUserTypeFieldName;

                    command.Parameters.Clear();

                    IDataParameter revUserParam = command.CreateParameter();
                    revUserParam.ParameterName = reviewUserTypeFieldName;
                    revUserParam.Value = (short)ReviewUserType.Reviewer;
                    command.Parameters.Add(revUserParam);

                    IDataParameter reviewIdParam = command.CreateParameter();
                    reviewIdParam.ParameterName = reviewIdFieldName;
                    command.Parameters.Add(reviewIdParam);

                    foreach (ReviewInfo review in reviews)
                    {
                        reviewIdParam.Value = review.Id;
                        review.FIdAssignee = mDataConn.ExecuteScalarInt64(conn, command);
                    }
                }
                finally
                {
                    command.Parameters.Clear();

                    mDataConn.ReleaseCommand(conn, command);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Resolves the assignee SEID for every review whose FIdAssignee is not -1; -1 is treated
        /// as no assignee and leaves Assignee untouched.
        /// </summary>
        void FillReviewAssignee(RepId repId, List<ReviewInfo> reviews)
        {
            if (reviews.Count == 0)
                return;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                SeidCache cache = mRepositorySeidCache.GetCache(repId);
                foreach (ReviewInfo review in reviews)
                {
                    if (review.FIdAssignee != -1)
                    {
                        review.Assignee = SeidReader.GetSeidFromId(
                            mDataConn,
                            conn,
                            cache,
                            review.FIdAssignee);
                    }
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// True only for a branch query with exactly one predicate, of Guid type, using the =
        /// operator, whose QueryValue starts with the list prefix in any letter case.
        /// </summary>
        private bool IsBranchesForGuidsQuery(Query query)
        {
            if (query.ObjectType != EnumQueryObjectType.Branch)
                return false;

            if (query.Conditions == null)
                return false;

            Predicate[] predicates = query.Conditions.GetPredicates();
            if (predicates.Length != 1)
                return false;

            Predicate predicate = predicates[0];
            if (predicate.FieldType != EnumQueryAttributeType.Guid)
                return false;

            if (predicate.Operator != "=")
                return false;

            string val = predicate.Object1.QueryValue as string;
            return val.StartsWith(LIST_GUIDS_CONDITION_PREFIX, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Parses the solved predicate value after the list prefix as comma-separated GUIDs.
        /// Example: "list" followed by two GUIDs separated by a comma gives a list of those two
        /// GUIDs. A null or empty value gives null, which GetBranchesForGuidsQuery treats as an
        /// empty request.
        /// </summary>
        private IList<Guid> GetGuids(Query query)
        {
            string val = (query.Conditions.GetPredicates()[0].Object1.SolvedValue) as string;
            if (string.IsNullOrEmpty(val))
                return null;

            val = val.Substring(LIST_GUIDS_CONDITION_PREFIX.Length);
            string[] stringGuids = val.Split(',');

            IList<Guid> result = new List<Guid>(stringGuids.Length);

            foreach (string stringGuid in stringGuids)
            {
                result.Add(new Guid(stringGuid));
            }

            return result;
        }

        /// <summary>
        /// Looks up branches one GUID at a time and skips GUIDs without a branch. GuidToLongs's
        /// first output is bound to the iguidhigh parameter and its second to iguidlow;
        /// GetGuidsFromQuery reverses this by passing iguidhigh first to GuidFromLongs, so both
        /// directions agree. Owners are resolved once the command has been released.
        /// </summary>
        private List<BranchInfo> GetBranchesForGuidsQuery(RepId repId, IList<Guid> brGuids)
        {
            List<BranchInfo> branches = new List<BranchInfo>();

            if (brGuids == null || brGuids.Count == 0)
                return branches;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

                string lowFieldName = "" + mDataConn.GetParametersNamePrefix() + "low";
                string highFieldName = "" + mDataConn.GetParametersNamePrefix() + "high";

                string query = string.Format(
                    @"SELECT  b.iobjid as iobjid, b.sname as sname, b.fidparent as fidparent, b.ssmart as ssmart, b.ichangesetid as ichangesetid , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow 
 FROM branch b INNER JOIN object o ON o.iobjid = b.iobjid
 WHERE o.iguidhigh = {0} AND o.iguidlow = {1}", highFieldName, lowFieldName);

                try
                {
                    cmd.Parameters.Clear();

                    IDataParameter lowParam = cmd.CreateParameter();
                    lowParam.ParameterName = lowFieldName;
                    IDataParameter highParam = cmd.CreateParameter();
                    highParam.ParameterName = highFieldName;

                    cmd.Parameters.Add(lowParam);
                    cmd.Parameters.Add(highParam);
                    cmd.CommandText = query;

                    foreach (Guid guid in brGuids)
                    {
                        long l, h;
                        GUIDStorer.GuidToLongs(guid, out l, out h);

                        highParam.Value = l;
                        lowParam.Value = h;

                        BranchInfo info = ReadRepObject(repId,
                            conn, cmd, ObjectManager.GetBranchInfo);

                        if (info != null)
                            branches.Add(info);
                    }
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(conn, cmd);
                }

                foreach (BranchInfo info in branches)
                {
                    CalculateRepOwner(repId, conn, info);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            return branches;
        }

        /// <summary>
        /// Reads a review and, when found, its reviewer's id and SEID. GetObjectForQuery borrows
        /// and releases its own connection, so a second connection is taken for the assignee
        /// lookups. An id of -1 from GetAssigneeIdForReview returns the review without an assignee.
        /// </summary>
        public ReviewInfo GetReviewInfo(RepId repId, long id)
        {
            string query = string.Format(
                @"SELECT  rv.iobjid as iobjid, rv.stitle as stitle, rv.fidtarget as fidtarget, rv.itargettype as itargettype, rv.istatus as istatus, rv.dmodified as dmodified, 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment 
 FROM review rv, object o 
 WHERE rv.iobjid=o.iobjid AND rv.iobjid = {0}", id);

            ReviewInfo info = GetObjectForQuery<ReviewInfo>(
                repId, query, ObjectManager.GetReviewInfo);

            if (info == null)
                return info;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                info.FIdAssignee = GetAssigneeIdForReview(conn, info.Id, mDataConn);
                if (info.FIdAssignee == -1)
                    return info;

                info.Assignee = SeidReader.GetSeidFromId(
                    mDataConn,
                    conn,
                    mRepositorySeidCache.GetCache(repId),
                    info.FIdAssignee);

                return info;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Returns the user id linked to the review as reviewer, using the same reviewuser query as
        /// FillReviewAssigneeId but for a single review.
        /// </summary>
        private static long GetAssigneeIdForReview(CmConnection conn, long reviewId, DataConnection dataConn)
        {
            CmCommand command = dataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
            try
            {
                string reviewIdFieldName = dataConn.GetParametersNamePrefix() + "reviewId";
                string reviewUserTypeFieldName = dataConn.GetParametersNamePrefix() + "type";
                command.CommandText =
                    "SELECT fiduser FROM reviewuser" +
                    " WHERE fidreview=" + reviewIdFieldName + " AND itype=" + reviewUserTypeFieldName;

                command.Parameters.Clear();
                IDataParameter reviewIdParam = command.CreateParameter();
                reviewIdParam.ParameterName = reviewIdFieldName;
                reviewIdParam.Value = reviewId;
                command.Parameters.Add(reviewIdParam);
                IDataParameter revUserParam = command.CreateParameter();
                revUserParam.ParameterName = reviewUserTypeFieldName;
                revUserParam.Value = (short)ReviewUserType.Reviewer;
                command.Parameters.Add(revUserParam);

                return dataConn.ExecuteScalarInt64(conn, command);
            }
            finally
            {
                command.Parameters.Clear();

                dataConn.ReleaseCommand(conn, command);
            }
        }

        /// <summary>
        /// Reads one review comment with its location spec and base object fields; an unknown id
        /// gives null.
        /// </summary>
        public ReviewCommentInfo GetReviewCommentInfo(RepId repId, long id)
        {
            string query = string.Format(
                @"SELECT  rvc.iobjid as iobjid, rvc.fidreview as fidreview, rvc.fidrevision as fidrevision, rvc.slocationspec as slocationspec , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment 
 FROM reviewcomment rvc, object o 
 WHERE rvc.iobjid=o.iobjid AND rvc.iobjid = {0}", id);

            return GetObjectForQuery<ReviewCommentInfo>(
                repId, query, ObjectManager.GetReviewCommentInfo);
        }

        /// <summary>
        /// Reads the richer comment shape, adding type, parent comment, changeset, applied-in
        /// changeset and GUID columns.
        /// </summary>
        public CodeReviewCommentInfo GetCodeReviewCommentInfo(RepId repId, long id)
        {
            string query = string.Format(
                @"SELECT  rvc.iobjid as iobjid, rvc.fidreview as fidreview, rvc.fidrevision as fidrevision, rvc.slocationspec as slocationspec, rvc.itype as itype, rvc.fidparentcomment as fidparentcomment, rvc.fidchangeset as fidchangeset, rvc.fidappliedinchangeset as fidappliedinchangeset , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow 
 FROM reviewcomment rvc, object o 
 WHERE rvc.iobjid=o.iobjid AND rvc.iobjid = {0}", id);

            return GetObjectForQuery<CodeReviewCommentInfo>(
                repId, query, ObjectManager.GetCodeReviewCommentInfo);
        }

        /// <summary>
        /// Translation goes through DataQueryRep using only the GUID.
        /// </summary>
        public long GetObjectIdFromGuid(RepId repId, Guid guid, ObjectType type)
        {
            return mDataQueryRep.GetObjIdFromGuid(repId, guid);
        }

        /// <summary>
        /// Returns Guid.Empty when the object id has no row.
        /// </summary>
        public Guid GetGuidFromObjectId(RepId repId, long objId, ObjectType type)
        {
            RepObject info = mDataQueryRep.GetRepObject(
                repId, objId, mRepositorySeidCache);

            if (info == null)
                return Guid.Empty;

            return info.GUID;
        }

        public Guid[] GetGuidsFromObjectIds(RepId repId, long[] objIds)
        {
            return mDataQueryRep.GetGuidsFromObjectIds(repId, objIds);
        }

        /// <summary>
        /// Item ids and, below, revision ids are translated by the same object-id lookup as
        /// GetGuidsFromObjectIds.
        /// </summary>
        public Guid[] GetItemGuidsFromItemIds(RepId repId, long[] itemIds)
        {
            return mDataQueryRep.GetGuidsFromObjectIds(repId, itemIds);
        }

        public Guid[] GetRevisionGuidsFromRevisionIds(RepId repId, long[] revIds)
        {
            return mDataQueryRep.GetGuidsFromObjectIds(repId, revIds);
        }

        /// <summary>
        /// A branch GUID unknown to this repository (object id -1) gives null rather than an empty
        /// array.
        /// </summary>
        public ReplicatedChangesetInfo[] GetReplicatedChangesetsOnBranch(
            RepId repId, Guid brGuid)
        {
            long brId = mDataQueryRep.GetObjIdFromGuid(repId, brGuid);

            if (brId == -1)
                return null;

            return mDataQueryRep.GetChangesetsOnBranch(
                repId, brId, mRepositorySeidCache);
        }

        /// <summary>
        /// Unknown branch GUIDs give null; otherwise merge links on the branch come from
        /// DataQueryRep.
        /// </summary>
        public MergeLink[] GetMergeLinksOnBranch(
            RepId repId, Guid brGuid)
        {
            long brId = mDataQueryRep.GetObjIdFromGuid(repId, brGuid);

            if (brId == -1)
                return null;

            return mDataQueryRep.GetMergeLinksOnBranch(
                repId, brId);
        }

        public MergeLink[] GetAllMergeLinks(RepId repId, long brId)
        {
            return mDataQueryRep.GetAllMergeLinks(repId, brId);
        }

        public MergeLink[] GetMergeLinksOnRepository(RepId repId, System.DateTime from)
        {
            return mDataQueryRep.GetMergeLinksOnRepository(repId, from);
        }

        /// <summary>
        /// Unknown branch GUIDs give null; otherwise DataQueryRep returns the branch's first
        /// changeset.
        /// </summary>
        public ReplicatedChangesetInfo GetFirstChangesetOnBranch(
            RepId repId, Guid brGuid)
        {
            long brId = mDataQueryRep.GetObjIdFromGuid(repId, brGuid);

            if (brId == -1)
                return null;

            return mDataQueryRep.GetFirstChangesetOnBranch(
                repId, brId);
        }

        /// <summary>
        /// An unknown branch gives null. The main branch, recognised by InternalGuids.MainBranch,
        /// always reports the changeset with id 0 as its parent; any other branch is resolved by
        /// branch id below.
        /// </summary>
        public ReplicatedChangesetInfo GetParentChangesetForBranch(
            RepId repId, Guid brGuid)
        {
            long brId = mDataQueryRep.GetObjIdFromGuid(repId, brGuid);

            if (brId == -1)
                return null;

            if (brGuid == InternalGuids.MainBranch)
                return mDataQueryRep.GetReplicatedChangesetInfo(repId, 0);

            return GetParentChangesetForBranch(repId, brId);
        }

        /// <summary>
        /// With no parent changesets the empty-branch lookup is used, with one it is returned
        /// directly, and with several the one with the oldest UTC timestamp wins.
        /// </summary>
        private ReplicatedChangesetInfo GetParentChangesetForBranch(
            RepId repId, long brId)
        {
            IList parentCsets = mDataQueryRep.GetParentChangesetsForBranch(
                repId, brId, mRepositorySeidCache);

            if (parentCsets == null || parentCsets.Count == 0)
                return mDataQueryRep.GetParentChangesetForEmptyBranch(
                    repId, brId);

            if (parentCsets.Count == 1)
                return (ReplicatedChangesetInfo)parentCsets[0];

            return GetOldestChangeset(parentCsets);
        }

        /// <summary>
        /// Sorts a copy so the caller's list keeps its order, then takes the earliest by
        /// UtcTimeStamp; among equal timestamps the pick depends on ArrayList.Sort.
        /// </summary>
        private ReplicatedChangesetInfo GetOldestChangeset(IList csets)
        {
            ArrayList ordered = new ArrayList(csets);
            ordered.Sort(new ReplicatedChangesetComparer());

            return (ReplicatedChangesetInfo)ordered[0];
        }

        /// <summary>
        /// Orders replicated changesets ascending by UtcTimeStamp.
        /// </summary>
        private class ReplicatedChangesetComparer : IComparer
        {
            int IComparer.Compare(object x, object y)
            {
                DateTime dateX = ((ReplicatedChangesetInfo)x).UtcTimeStamp;
                DateTime dateY = ((ReplicatedChangesetInfo)y).UtcTimeStamp;

                if (dateX < dateY)
                    return -1;
                if (dateX > dateY)
                    return 1;

                return 0;
            }
        }

        /// <summary>
        /// Chooses a strategy by request size: at or above the server's configured limit the whole
        /// object table is loaded, below it each GUID is looked up separately. Example: with a
        /// limit of 1000, a list of 1000 GUIDs loads the full table and one of 999 does not.
        /// </summary>
        public virtual Dictionary<Guid, long> GetGuidTable(RepId repId, List<Guid> guids)
        {
            int limit = ServerConf.Get().GetLimitToLoadPusherGuidTableInFull();
            if (guids.Count >= limit)
                return GetFullGuidTable(repId);

            return GetGuidTableOneByOne(repId, guids);
        }

        /// <summary>
        /// Maps every object GUID to its id. LabelDeprecated rows are skipped, and ids of RepObject
        /// rows are stored negated, so object 42 of that type maps to -42. A GUID met twice is
        /// logged as fatal and throws, so no partial table is returned.
        /// </summary>
        private Dictionary<Guid, long> ReadFullGuidTable(RepId repId)
        {
            string query = string.Format(
                @"SELECT iobjid, iguidhigh, iguidlow, itype FROM object",
                 new object[] { });

            ArrayList guids = new ArrayList();
            ArrayList ids = new ArrayList();

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmDataReader reader = mDataConn.ExecuteReader(conn, query);
                try
                {
                    while (reader.Read())
                    {
                        long doId = reader.GetIntId(0);
                        Guid doGuid = GuidReader.ReadGuid(reader, 1, 2);
                        ObjectType type = (ObjectType)reader.Reader.GetInt16(3);

                        if (type != ObjectType.LabelDeprecated)
                        {
                            if (type == ObjectType.RepObject)
                                doId = -doId;

                            guids.Add(doGuid);
                            ids.Add(doId);
                        }
                    }
                }
                finally
                {
                    mDataConn.ReleaseReader(reader);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            Dictionary<Guid, long> result = new Dictionary<Guid, long>();
            for (int i = 0; i < ids.Count; i++)
            {
                Guid guid = (Guid)guids[i];

                if (!result.ContainsKey(guid))
                {
                    result.Add(guid, (long)ids[i]);
                }
                else
                {
                    string msg = string.Format(
                        "The GUID {0} is duplicated in the database! Skipping. It can cause problems in the future",
                        guid.ToString());
                    logReplication.Fatal(msg);
                    throw new Exception(msg);
                }
            }

            return result;
        }

        public Dictionary<Guid, long> GetFullGuidTable(RepId repId)
        {
            return ReadFullGuidTable(repId);
        }

        /// <summary>
        /// Same mapping as ReadFullGuidTable, but one query per GUID. GUIDs with no row are left
        /// out of the result, RepObject ids are negated, and a GUID repeated in the input that was
        /// already found throws after a fatal log.
        /// </summary>
        protected Dictionary<Guid, long> GetGuidTableOneByOne(RepId repId, IList<Guid> guids)
        {
            Dictionary<Guid, long> result = new Dictionary<Guid, long>();

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            CmCommand command = mDataConn.CreateCommand(conn,
                EnumCommandType.cmdNormal);
            CmDataReader reader = null;


            string lowFieldName = "" + mDataConn.GetParametersNamePrefix() + "low";
            string highFieldName = "" + mDataConn.GetParametersNamePrefix() + "high";

            string query = string.Format(
                    @"SELECT iobjid, itype FROM object WHERE iguidhigh = {0} and iguidlow = {1}",
                        highFieldName,
                        lowFieldName);

            try
            {
                command.Parameters.Clear();

                IDataParameter lowParam = command.CreateParameter();
                lowParam.ParameterName = lowFieldName;
                IDataParameter highParam = command.CreateParameter();
                highParam.ParameterName = highFieldName;

                command.Parameters.Add(lowParam);
                command.Parameters.Add(highParam);
                command.CommandText = query;

                foreach (Guid guid in guids)
                {
                    if (result.ContainsKey(guid))
                    {
                        string msg = string.Format(
                            "The GUID {0} is duplicated in the database! Skipping. It can cause problems in the future",
                            guid.ToString());
                        logReplication.Fatal(msg);
                        throw new Exception(msg);
                    }

                    long lowLong, highLong;
                    GUIDStorer.GuidToLongs(guid, out lowLong, out highLong);

                    // GuidToLongs's first output is bound to the iguidhigh parameter, the same
                    // pairing used by every GUID lookup in this class.
                    highParam.Value = lowLong;
                    lowParam.Value = highLong;

                    reader = mDataConn.ExecuteReader(conn, command);
                    try
                    {
                        if (!reader.Read())
                            continue;

                        long id = reader.GetIntId(0);
                        ObjectType type = (ObjectType)reader.Reader.GetInt16(1);
                        if (type == ObjectType.RepObject)
                            id = -id;

                        result.Add(guid, id);
                    }
                    finally
                    {
                        mDataConn.ReleaseReader(reader);
                    }
                }
            }
            finally
            {
                command.Parameters.Clear();

                mDataConn.ReleaseCommand(conn, command);
                mDataConn.ReleaseConnection(conn);
            }

            return result;
        }

        /// <summary>
        /// Trigger reads pass straight to the shared TriggerReader.
        /// </summary>
        public TriggerInfo[] GetAllTriggers()
        {
            return mTriggerReader.GetAllTriggers();
        }

        public TriggerInfo[] GetTriggers(
            EnumTriggerType type,
            EnumTriggerEventType subtype)
        {
            return mTriggerReader.GetTrigger(type, subtype);
        }

        public TriggerInfo GetTrigger(long triggerId)
        {
            return mTriggerReader.GetTrigger(triggerId);
        }

        public TriggerInfo GetTrigger(
            EnumTriggerType type,
            EnumTriggerEventType subtype,
            int position)
        {
            return mTriggerReader.GetTrigger(type, subtype, position);
        }

        /// <summary>
        /// Returns one entry per id, in order, holding the replication source recorded in the
        /// object's replication log. Ids without a source yield null entries, so positions stay
        /// aligned with ids; each id must be a boxed long.
        /// </summary>
        public List<ReplicationSourceInfo> GetReplicationSourcesForObjects(
            RepId repId,
            IList ids)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            CmCommand command = mDataConn.CreateCommand(
                conn, EnumCommandType.cmdNormal);

            List<ReplicationSourceInfo> infos =
                new List<ReplicationSourceInfo>();

            string idFieldName = "" + mDataConn.GetParametersNamePrefix() +
                "id";

            string query = @"SELECT  rs.iobjid as iobjid, rs.sserver as sserver, rs.srepository as srepository, rs.iguidhigh, rs.iguidlow FROM object o, replicationlog rl, replicationsource rs WHERE rs.iobjid = rl.fidreplicationsource AND rl.iobjid = o.fidreplicationlog AND o.iobjid = " + idFieldName;

            try
            {
                command.Parameters.Clear();

                IDataParameter idParam = command.CreateParameter();
                idParam.ParameterName = idFieldName;
                command.Parameters.Add(idParam);

                command.CommandText = query;

                for (int i = 0; i < ids.Count; i++)
                {
                    idParam.Value = (long)ids[i];

                    ReplicationSourceInfo info = ReadRepObject(repId,
                        conn, command, ObjectManager.GetReplicationSourceInfo);

                    infos.Add(info);
                }

                return infos;
            }
            finally
            {
                command.Parameters.Clear();

                mDataConn.ReleaseCommand(conn, command);
                mDataConn.ReleaseConnection(conn);
            }
        }

        public int GetNextTriggerPosition(
            EnumTriggerType type,
            EnumTriggerEventType subtype)
        {
            return mTriggerReader.GetNextTriggerPosition(type, subtype);
        }

        internal RepObject GetRepObject(RepId repId, long objId)
        {
            return mDataQueryRep.GetRepObject(
                repId, objId, mRepositorySeidCache);
        }

        #region merge connections

        /// <summary>
        /// Merge connection data is built by MergeConnectionsRetriever over this instance and the
        /// same connection.
        /// </summary>
        public MergeConnectionsData GetMergeConnections(RepId repId,
            MergeOptions options)
        {
            MergeConnectionsRetriever retriever = new MergeConnectionsRetriever(this, mDataConn);
            return retriever.GetConnections(repId, options);
        }

        /// <summary>
        /// Returns the head changeset number stored on the branch row, through ExecuteScalarInt64.
        /// </summary>
        public long GetLastChangesetOnBranch(RepId repId, long brId)
        {
            string query = string.Format(
                @"SELECT b.ichangesetid from branch b 
                WHERE b.iobjid = {0} ",
                brId);

            long lastChangesetId = -1;
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                lastChangesetId = mDataConn.ExecuteScalarInt64(conn, query);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            return lastChangesetId;
        }

        #endregion merge connections

        /// <summary>
        /// Tree building is done by the TreeNodeReader with the shared SEID cache.
        /// </summary>
        public Codice.CM.Common.Tree.TreeNode GetChangesetTree(RepId repId, long csetId,
            bool bIgnoreCase, String cmpath)
        {
            return mTreeNodeReader.GetChangesetTree(repId, csetId, bIgnoreCase, cmpath, mRepositorySeidCache);
        }

        public Codice.CM.Common.Tree.TreeNode[] GetChangesetTrees(RepId repId, long[] csetIds, string cmpath)
        {
            return mTreeNodeReader.GetChangesetTrees(repId, csetIds, cmpath, mRepositorySeidCache);
        }

        /// <summary>
        /// Loads the revision's extended info first, since the tree reader works from RevisionInfo.
        /// </summary>
        public Codice.CM.Common.Tree.TreeNode GetChangesetTreeForRevision(RepId repId, long revId)
        {
            RevisionInfo info = GetObjectInfo(repId, revId, ObjectType.Revision) as RevisionInfo;
            return mTreeNodeReader.GetChangesetTreeForRevision(repId, info, mRepositorySeidCache);
        }

        /// <summary>
        /// Clears the local tree cache for the repository whether or not the server is Cloud1,
        /// unlike the readers that skip the cache there.
        /// </summary>
        public void FlushTreeCache(RepId repId)
        {
            Codice.CM.Data.TreeReader.Cache.Local.TreeLocalCache.Get(mDataConn.Config, repId).Clear();
        }

        #region Sync Methods

        /// <param name="repId">Id of the repository on which to execute the query</param>
        /// <returns>A BranchHead object for each branch on the repository.</returns>
        public List<BranchHead> GetBranchesHead(RepId repId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                List<BranchHead> result = new List<BranchHead>();

                CmDataReader reader = mDataConn.ExecuteReader(
                            conn, BRANCHES_HEAD_QUERY);
                try
                {
                    HandleResultDelegate<BranchHead> handler =
                        ObjectManager.GetBranchHead;

                    // Each row becomes one BranchHead; branches whose head changeset is not
                    // complete produce no row and are absent.
                    while (reader.Read())
                    {
                        result.Add(handler(repId, reader));
                    }
                }
                finally
                {
                    mDataConn.ReleaseReader(reader);
                }

                return result;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Same head query narrowed to one branch GUID per execution; branches not found or without
        /// a complete head are left out, so the result can be shorter than the input.
        /// </summary>
        public List<BranchHead> GetBranchesHead(RepId repId, IList<Guid> branches)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

                try
                {
                    List<BranchHead> result = new List<BranchHead>();

                    string highFieldName = "" + mDataConn.GetParametersNamePrefix() + "brhigh";
                    string lowFieldName = "" + mDataConn.GetParametersNamePrefix() + "brlow";
                    string query = string.Format(
                        @"SELECT  bro.iguidhigh as ibrguidhigh, bro.iguidlow as ibrguidlow, 
                cso.iguidhigh as icsguidhigh, cso.iguidlow as icsguidlow  
 FROM branch br, object bro, changeset cs, object cso 
 WHERE br.iobjid = bro.iobjid AND bro.itype = 1   
   AND br.ichangesetid = cs.ichangesetid   
   AND br.iobjid = cs.fidbranch   
   AND cs.scomplete = 'T'   AND cs.iobjid = cso.iobjid AND cso.itype = 15 AND bro.iguidhigh = {0} AND bro.iguidlow = {1}",
                            highFieldName,
                           lowFieldName);

                    cmd.Parameters.Clear();

                    IDataParameter highParam = cmd.CreateParameter();
                    highParam.ParameterName = highFieldName;

                    cmd.Parameters.Add(highParam);

                    IDataParameter lowParam = cmd.CreateParameter();
                    lowParam.ParameterName = lowFieldName;

                    cmd.Parameters.Add(lowParam);
                    cmd.CommandText = query;

                    HandleResultDelegate<BranchHead> handler =
                        ObjectManager.GetBranchHead;

                    foreach (Guid brGuid in branches)
                    {
                        long l, h;
                        GUIDStorer.GuidToLongs(brGuid, out l, out h);

                        highParam.Value = l;
                        lowParam.Value = h;

                        BranchHead result1 = ReadRepObject(repId,
                            conn, cmd, handler);

                        if (result1 != null)
                            result.Add(result1);
                    }

                    return result;
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(conn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Returns the input GUIDs that name complete changesets on a real branch. Small inputs,
        /// below the configured limit, are checked one query per GUID; larger inputs load every
        /// such changeset GUID once and test membership in memory. Null or empty input gives an
        /// empty list.
        /// </summary>
        public List<Guid> GetExistingCsets(RepId repId, List<Guid> csGuids)
        {
            if (csGuids == null || csGuids.Count == 0)
                return new List<Guid>();

            if (csGuids.Count < mDataConn.GetConnectionConfig().ConfigParams.GetSizeLimitToRetrieveAllChangesetsGuids())
                return GetExistingCsetOnDB(repId, csGuids);

            Hashtable existingCsetsGuids = GetExistingCsetsGuids(repId);

            return GetExistingCsets(csGuids, existingCsetsGuids);
        }

        /// <summary>
        /// Counts matching complete changesets per GUID, excluding rows with fidbranch -1, and
        /// keeps the GUIDs with a positive count in input order. The command is executed directly
        /// on the CmCommand.
        /// </summary>
        private List<Guid> GetExistingCsetOnDB(RepId repId, List<Guid> csGuids)
        {
            List<Guid> existingCsetsGuids = new List<Guid>();

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

                string lowFieldName = "" + mDataConn.GetParametersNamePrefix() + "low";
                string highFieldName = "" + mDataConn.GetParametersNamePrefix() + "high";

                string query = string.Format(
                    @"SELECT count(o.iobjid) 
 FROM object o 
 INNER JOIN changeset cs 
 ON o.iobjid = cs.iobjid 
 WHERE o.iguidhigh = {0} and o.iguidlow = {1} AND cs.fidbranch <> -1 AND cs.scomplete = 'T'",
                    highFieldName,
                    lowFieldName);

                try
                {
                    cmd.Parameters.Clear();

                    IDataParameter lowParam = cmd.CreateParameter();
                    lowParam.ParameterName = lowFieldName;
                    IDataParameter highParam = cmd.CreateParameter();
                    highParam.ParameterName = highFieldName;

                    cmd.Parameters.Add(lowParam);
                    cmd.Parameters.Add(highParam);
                    cmd.CommandText = query;

                    foreach (Guid guid in csGuids)
                    {
                        long lowLong, highLong;
                        GUIDStorer.GuidToLongs(guid, out lowLong, out highLong);

                        highParam.Value = lowLong;
                        lowParam.Value = highLong;

                        object numberOfElements = cmd.ExecuteScalar();
                        if (Convert.ToInt32(numberOfElements) > 0)
                            existingCsetsGuids.Add(guid);
                    }
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(conn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
            return existingCsetsGuids;
        }

        /// <summary>
        /// Loads every complete changeset GUID on a real branch into a Hashtable used as a set;
        /// repeated GUIDs are stored once.
        /// </summary>
        private Hashtable GetExistingCsetsGuids(RepId repId)
        {
            IList<Guid> guids = GetGuidsFromQuery(
                repId,
                string.Format(
                @"SELECT iguidhigh, iguidlow FROM object o INNER JOIN changeset cs ON o.iobjid = cs.iobjid WHERE o.itype = {0} AND cs.scomplete = 'T' AND cs.fidbranch <> -1",
                (short)ObjectType.ChangeSet));

            Hashtable result = new Hashtable();
            foreach (Guid guid in guids)
            {
                if (!result.ContainsKey(guid))
                    result.Add(guid, null);
            }

            return result;
        }

        /// <summary>
        /// Reads GUID pairs from any query that exposes iguidhigh and iguidlow columns, passing
        /// iguidhigh as the first argument to GuidFromLongs.
        /// </summary>
        private IList<Guid> GetGuidsFromQuery(RepId repId, string query)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

                try
                {
                    cmd.CommandText = query;

                    IList<Guid> guids = new List<Guid>();

                    CmDataReader reader = mDataConn.ExecuteReader(conn, cmd);

                    try
                    {
                        while (reader.Read())
                        {
                            long lowLong = Convert.ToInt64(reader.Reader["iguidhigh"]);
                            long highLong = Convert.ToInt64(reader.Reader["iguidlow"]);
                            guids.Add(GUIDStorer.GuidFromLongs(lowLong, highLong));
                        }
                    }
                    finally
                    {
                        mDataConn.ReleaseReader(reader);
                    }
                    return guids;
                }
                finally
                {
                    mDataConn.ReleaseCommand(conn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Keeps the requested GUIDs present in the set, in request order and with request
        /// duplicates preserved.
        /// </summary>
        private List<Guid> GetExistingCsets(
            List<Guid> csGuids,
            Hashtable existingCsetsGuids)
        {
            List<Guid> existingCsets = new List<Guid>();

            foreach (Guid csGuid in csGuids)
            {
                if (existingCsetsGuids.ContainsKey(csGuid))
                    existingCsets.Add(csGuid);
            }

            return existingCsets;
        }

        /// <summary>
        /// For each branch GUID, lists the changesets on it that did not arrive from the excluded
        /// replication source: changesets with no replication source, or with a source whose GUID
        /// differs. The excluded source's halves are bound once before the loop; only the branch
        /// halves change per iteration. Branches with no candidates are omitted, and null or empty
        /// input gives null.
        /// </summary>
        public List<BranchCandidates> GetBranchesCandidates(RepId repId, List<Guid> branches, Guid excludedReplicationSource)
        {
            if (branches == null || branches.Count == 0)
                return null;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                string lowBrField = "" + mDataConn.GetParametersNamePrefix() + "brlow";
                string highBrField = "" + mDataConn.GetParametersNamePrefix() + "brhigh";
                string lowSourceField = "" + mDataConn.GetParametersNamePrefix() + "sourcelow";
                string highSourceField = "" + mDataConn.GetParametersNamePrefix() + "sourcehigh";

                 string query = string.Format(
                    @"SELECT cso.iguidhigh as cshigh, cso.iguidlow as cslow 
 FROM object bro 
        INNER JOIN changeset cs 
                ON bro.iobjid = cs.fidbranch 
           INNER JOIN object cso 
                   ON cs.iobjid = cso.iobjid AND 
                      cso.itype = {0} 
              LEFT JOIN replicationlog rpl 
                      ON cso.fidreplicationlog = rpl.iobjid 
                   LEFT JOIN replicationsource rs 
                          ON rs.iobjid = rpl.fidreplicationsource 
 WHERE bro.itype = {1} AND 
       bro.iguidhigh = {2} AND 
       bro.iguidlow = {3} AND 
      (rs.iobjid is null OR 
       rs.iguidhigh <> {4} OR 
       rs.iguidlow <> {5})",
                    (short)ObjectType.ChangeSet, 
                    (short)ObjectType.Branch,
                    highBrField,
                    lowBrField,
                    highSourceField,
                    lowSourceField);

                CmCommand cmd = mDataConn.CreateCommand(
                    conn, EnumCommandType.cmdNormal);
                try
                {
                    cmd.Parameters.Clear();

                    IDataParameter lowBrParam = cmd.CreateParameter();
                    lowBrParam.ParameterName = lowBrField;
                    IDataParameter highBrParam = cmd.CreateParameter();
                    highBrParam.ParameterName = highBrField;

                    cmd.Parameters.Add(lowBrParam);
                    cmd.Parameters.Add(highBrParam);

                    IDataParameter lowExcludedSourceParam = cmd.CreateParameter();
                    lowExcludedSourceParam.ParameterName = lowSourceField;
                    IDataParameter highExcludedSourceParam = cmd.CreateParameter();
                    highExcludedSourceParam.ParameterName = highSourceField;

                    cmd.Parameters.Add(lowExcludedSourceParam);
                    cmd.Parameters.Add(highExcludedSourceParam);
                    cmd.CommandText = query;

                    List<BranchCandidates> result = new List<BranchCandidates>();

                    long excludedSourceLowLong, excludedSourceHighLong;
                    GUIDStorer.GuidToLongs(excludedReplicationSource, out excludedSourceLowLong, out excludedSourceHighLong);

                    highExcludedSourceParam.Value = excludedSourceLowLong;
                    lowExcludedSourceParam.Value = excludedSourceHighLong;

                    foreach (Guid branchGuid in branches)
                    {
                        long lowLong, highLong;
                        GUIDStorer.GuidToLongs(branchGuid, out lowLong, out highLong);

                        highBrParam.Value = lowLong;
                        lowBrParam.Value = highLong;

                        BranchCandidates candidates = new BranchCandidates();
                        candidates.Branch = branchGuid;
                        candidates.Changesets = new List<Guid>();

                        CmDataReader reader = mDataConn.ExecuteReader(conn, cmd);

                        try
                        {
                            while (reader.Read())
                            {
                                // The first column (cshigh) is passed first to GuidFromLongs,
                                // matching the pairing used when binding GUID parameters.
                                long aLongLow = Convert.ToInt64(reader.Reader[0]);
                                long aLongHigh = Convert.ToInt64(reader.Reader[1]);
                                Guid aGuid = GUIDStorer.GuidFromLongs(aLongLow, aLongHigh);
                                candidates.Changesets.Add(aGuid);
                            }
                        }
                        finally
                        {
                            mDataConn.ReleaseReader(reader);
                        }

                        if (candidates.Changesets.Count == 0)
                            continue;

                        result.Add(candidates);
                    }
                    return result;
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(conn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Loads sync info for branches by GUID and sets each GUID from the input, since the
        /// builder reads a row without GUID columns. Owners are resolved, then names are replaced
        /// with full branch paths after the connection is released. Null or empty input gives null.
        /// </summary>
        public List<ServerSyncBranchInfo> GetSyncBranches(RepId repId, List<Guid> brGuids)
        {
            if (brGuids == null || brGuids.Count == 0)
                return null;

            List<ServerSyncBranchInfo> branches = new List<ServerSyncBranchInfo>();

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

                string lowFieldName = "" + mDataConn.GetParametersNamePrefix() + "low";
                string highFieldName = "" + mDataConn.GetParametersNamePrefix() + "high";

                 string query = string.Format(
                    @"SELECT  b.iobjid as iobjid, b.sname as sname, b.fidparent as fidparent, 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.scomment as scomment 
 FROM branch b, object o 
 WHERE o.iobjid = b.iobjid 
   AND iguidhigh = {0} AND iguidlow = {1}",
                        highFieldName,
                        lowFieldName);

                try
                {
                    cmd.Parameters.Clear();

                    IDataParameter lowParam = cmd.CreateParameter();
                    lowParam.ParameterName = lowFieldName;
                    IDataParameter highParam = cmd.CreateParameter();
                    highParam.ParameterName = highFieldName;

                    cmd.Parameters.Add(lowParam);
                    cmd.Parameters.Add(highParam);
                    cmd.CommandText = query;

                    foreach (Guid guid in brGuids)
                    {
                        long l, h;
                        GUIDStorer.GuidToLongs(guid, out l, out h);

                        highParam.Value = l;
                        lowParam.Value = h;

                        ServerSyncBranchInfo info = ReadRepObject(repId,
                            conn, cmd, ObjectManager.GetServerSyncBranchInfoWithoutGuid);

                        info.GUID = guid;
                        branches.Add(info);
                    }
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(conn, cmd);
                }

                foreach (object obj in branches)
                {
                    CalculateRepOwner(repId, conn, obj);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }


            BranchNameResolver.ResolveBranchNames(
                repId, branches, this);

            return branches;
        }

        /// <summary>
        /// Returns the requested label names that already exist, in input order, testing one name
        /// per query with the name bound as a parameter.
        /// </summary>
        public virtual List<string> GetExistingLabelsNames(RepId repId, List<string> names)
        {
            List<string> existingLabelNames = new List<string>();

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

                string labelNameFieldName = "" + mDataConn.GetParametersNamePrefix() + "lbname";

                string query = string.Format(
                    @"SELECT count(m.iobjid) FROM marker m WHERE m.sname = {0}",
                    labelNameFieldName);

                try
                {
                    cmd.Parameters.Clear();

                    IDataParameter labelNameParam = cmd.CreateParameter();
                    labelNameParam.ParameterName = labelNameFieldName;

                    cmd.Parameters.Add(labelNameParam);
                    cmd.CommandText = query;

                    foreach (string name in names)
                    {
                        labelNameParam.Value = name;

                        object numberOfElements = cmd.ExecuteScalar();
                        if (Convert.ToInt32(numberOfElements) > 0)
                            existingLabelNames.Add(name);
                    }
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(conn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
            return existingLabelNames;
        }

        /// <summary>
        /// Returns the requested branch names that already exist under their given parent, one
        /// count query per name-and-parent pair.
        /// </summary>
        public virtual List<BranchName> GetExistingBranchesNames(RepId repId, List<BranchName> names)
        {
            List<BranchName> existingBranchesNames = new List<BranchName>();

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

                string brNameFieldName = "" + mDataConn.GetParametersNamePrefix() + "brname";
                string brParentFieldName = "" + mDataConn.GetParametersNamePrefix() + "brparent";

                string query = string.Format(
                    @"SELECT count(b.iobjid) FROM branch b 
 WHERE b.sname = {0} AND b.fidparent = {1}",
                    brNameFieldName,
                    brParentFieldName);

                try
                {
                    cmd.Parameters.Clear();

                    IDataParameter brNameParam = cmd.CreateParameter();
                    brNameParam.ParameterName = brNameFieldName;

                    cmd.Parameters.Add(brNameParam);


                    IDataParameter brParentParam = cmd.CreateParameter();
                    brParentParam.ParameterName = brParentFieldName;

                    cmd.Parameters.Add(brParentParam);

                    cmd.CommandText = query;

                    foreach (BranchName name in names)
                    {
                        brNameParam.Value = name.Name;
                        brParentParam.Value = name.ParentBranchId;

                        object numberOfElements = cmd.ExecuteScalar();
                        if (Convert.ToInt32(numberOfElements) > 0)
                            existingBranchesNames.Add(name);
                    }
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(conn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
            return existingBranchesNames;
        }

        /// <summary>
        /// Loads changesets by GUID, one query per GUID. A GUID with no row adds null, keeping
        /// results aligned with the input, and owners are resolved for every entry. Null or empty
        /// input gives null.
        /// </summary>
        public List<ChangesetInfo> GetChangesets(RepId repId, List<Guid> csGuids)
        {
            if (csGuids == null || csGuids.Count == 0)
                return null;

            List<ChangesetInfo> changesets = new List<ChangesetInfo>();

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

                string lowFieldName = "" + mDataConn.GetParametersNamePrefix() + "low";
                string highFieldName = "" + mDataConn.GetParametersNamePrefix() + "high";

                 string query = string.Format(
                    @"SELECT  o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow , 
                cs.iobjid as iobjid, cs.ichangesetid as ichangesetid, cs.fidbranch as fidbranch, cs.iparentid as iparentid, cs.scomplete as scomplete, cs.fidrootrevision as fidrootrevision 
  FROM changeset cs, object o 
 WHERE o.iobjid = cs.iobjid 
   AND iguidhigh = {0} AND iguidlow = {1}",
                        highFieldName,
                        lowFieldName);

                try
                {
                    cmd.Parameters.Clear();

                    IDataParameter lowParam = cmd.CreateParameter();
                    lowParam.ParameterName = lowFieldName;
                    IDataParameter highParam = cmd.CreateParameter();
                    highParam.ParameterName = highFieldName;

                    cmd.Parameters.Add(lowParam);
                    cmd.Parameters.Add(highParam);
                    cmd.CommandText = query;

                    foreach (Guid guid in csGuids)
                    {
                        long lowLong, highLong;
                        GUIDStorer.GuidToLongs(guid, out lowLong, out highLong);

                        highParam.Value = lowLong;
                        lowParam.Value = highLong;

                        ChangesetInfo info = ReadRepObject(repId,
                            conn, cmd, ObjectManager.GetChangesetInfo);

                        changesets.Add(info);
                    }
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(conn, cmd);
                }

                foreach (object obj in changesets)
                {
                    CalculateRepOwner(repId, conn, obj);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            return changesets;
        }

        /// <summary>
        /// Loads branches by object id; ids without a branch are skipped. Owners are resolved
        /// before the connection is released and full names after. Null or empty input gives an
        /// empty list.
        /// </summary>
        public virtual List<BranchInfo> GetBranchInfos(
            RepId repId,
            List<long> objIds)
        {
            if (objIds == null || objIds.Count == 0)
                return new List<BranchInfo>(0);

            List<BranchInfo> branches = new List<BranchInfo>();

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                string idFieldName = "" + mDataConn.GetParametersNamePrefix() +
                    "id";

                CmCommand command = mDataConn.CreateCommand(
                    conn, EnumCommandType.cmdNormal);

                command.CommandText = string.Format(
                        @"SELECT  b.iobjid as iobjid, b.sname as sname, b.fidparent as fidparent, b.ssmart as ssmart, b.ichangesetid as ichangesetid , 
                o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow 
 FROM branch b INNER JOIN object o ON o.iobjid = b.iobjid 
 WHERE o.iobjid = {0}", idFieldName);

                try
                {
                    command.Parameters.Clear();

                    IDataParameter idParam = command.CreateParameter();
                    idParam.ParameterName = idFieldName;

                    command.Parameters.Add(idParam);

                    foreach (long objId in objIds)
                    {
                        idParam.Value = objId;

                        BranchInfo info = ReadRepObject(repId,
                            conn, command, ObjectManager.GetBranchInfo);

                        if (info != null)
                            branches.Add(info);
                    }
                }
                finally
                {
                    command.Parameters.Clear();
                    mDataConn.ReleaseCommand(conn, command);
                }

                foreach (object obj in branches)
                {
                    CalculateRepOwner(repId, conn, obj);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            BranchNameResolver.ResolveBranchNames(
                repId, branches, this);

            return branches;
        }

        /// <summary>
        /// Loads changesets by object id, skipping ids without a row, and resolves their owners;
        /// null or empty input gives an empty list.
        /// </summary>
        public virtual List<ChangesetInfo> GetChangesets(RepId repId, List<long> objIds)
        {
            if (objIds == null || objIds.Count == 0)
                return new List<ChangesetInfo>(0);

            List<ChangesetInfo> changesets = new List<ChangesetInfo>();

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                string idFieldName = "" + mDataConn.GetParametersNamePrefix() +
                   "id";

                CmCommand command = mDataConn.CreateCommand(
                    conn, EnumCommandType.cmdNormal);

                command.CommandText = string.Format(
                    @"SELECT  o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow , 
                cs.iobjid as iobjid, cs.ichangesetid as ichangesetid, cs.fidbranch as fidbranch, cs.iparentid as iparentid, cs.scomplete as scomplete, cs.fidrootrevision as fidrootrevision 
  FROM changeset cs INNER JOIN object o ON o.iobjid = cs.iobjid 
 WHERE o.iobjid = {0}", idFieldName);

                try
                {
                    command.Parameters.Clear();

                    IDataParameter idParam = command.CreateParameter();
                    idParam.ParameterName = idFieldName;

                    command.Parameters.Add(idParam);

                    foreach (long objId in objIds)
                    {
                        idParam.Value = objId;

                        ChangesetInfo info = ReadRepObject(repId,
                            conn, command, ObjectManager.GetChangesetInfo);

                        if (info != null)
                            changesets.Add(info);
                    }
                }
                finally
                {
                    command.Parameters.Clear();
                    mDataConn.ReleaseCommand(conn, command);
                }

                foreach (object obj in changesets)
                {
                    CalculateRepOwner(repId, conn, obj);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            return changesets;
        }

        /// <summary>
        /// Reads each distinct changeset object id once into a dictionary. An id without a row, or
        /// whose built object is not a ChangesetExtendedInfo, maps to null, and owners are resolved
        /// only for non-null values. Null or empty input gives null.
        /// </summary>
        private Dictionary<long, ChangesetExtendedInfo> ReadChangesetsExtendedIndexedById(
           RepId repId,
           IList csetIds)
        {
            if (csetIds == null || csetIds.Count == 0)
                return null;

            Dictionary<long, ChangesetExtendedInfo> changesetsById =
                new Dictionary<long, ChangesetExtendedInfo>();

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmCommand command = mDataConn.CreateCommand(
                    conn, EnumCommandType.cmdNormal);

                string idFieldName = "" + mDataConn.GetParametersNamePrefix() +
                    "id";

                string query = string.Format(
                    @"SELECT  o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow , 
                cs.iobjid as iobjid, cs.ichangesetid as ichangesetid, cs.fidbranch as fidbranch, cs.iparentid as iparentid, cs.scomplete as scomplete, cs.fidrootrevision as fidrootrevision 
  FROM changeset cs, object o 
 WHERE o.iobjid = cs.iobjid 
   AND cs.iobjid = {0}", idFieldName);

                try
                {
                    command.Parameters.Clear();

                    IDataParameter idParam = command.CreateParameter();
                    idParam.ParameterName = idFieldName;

                    command.Parameters.Add(idParam);
                    command.CommandText = query;

                    foreach (long csId in csetIds)
                    {
                        if (!changesetsById.ContainsKey(csId))
                        {
                            idParam.Value = csId;

                            object info = ReadRepObject(repId,
                                conn, command, ObjectManager.GetChangesetInfoWithExtendedResult);

                            changesetsById.Add(csId, info as ChangesetExtendedInfo);
                        }
                    }

                    foreach (object obj in changesetsById.Values)
                    {
                        if (obj != null)
                            CalculateRepOwner(repId, conn, obj);
                    }

                    return changesetsById;
                }
                finally
                {
                    command.Parameters.Clear();

                    mDataConn.ReleaseCommand(conn, command);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// For each branch, lists the GUIDs of all its changesets, complete or not; branches with
        /// no changesets are omitted. Null or empty input gives null.
        /// </summary>
        public List<NewSyncBranchInfo> GetNewSyncBranchesInfo(
            RepId repId,
            List<ServerSyncBranchInfo> branches)
        {
            if (branches == null || branches.Count == 0)
                return null;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                string branchIdFieldName = "" + mDataConn.GetParametersNamePrefix() + "brid";

                 string query = string.Format(
                    @"SELECT  o.iguidhigh as iguidhigh, o.iguidlow as iguidlow 
 FROM changeset cs, object o 
 WHERE o.iobjid = cs.iobjid 
   AND cs.fidbranch = {0}",
                    branchIdFieldName);

                CmCommand command = mDataConn.CreateCommand(
                    conn, EnumCommandType.cmdNormal);

                try
                {
                    command.Parameters.Clear();

                    IDataParameter brIdParam = command.CreateParameter();
                    brIdParam.ParameterName = branchIdFieldName;
                    command.Parameters.Add(brIdParam);

                    command.CommandText = query;

                    List<NewSyncBranchInfo> result = new List<NewSyncBranchInfo>();

                    CmDataReader reader = null;

                    foreach (ServerSyncBranchInfo brInfo in branches)
                    {
                        NewSyncBranchInfo syncBranch = new NewSyncBranchInfo();
                        syncBranch.Branch = brInfo;

                        syncBranch.Changesets = new List<Guid>();

                        brIdParam.Value = brInfo.Id;
                        reader = mDataConn.ExecuteReader(
                            conn, command);

                        try
                        {
                            while (reader.Read())
                            {
                                long lowLong = Convert.ToInt64(reader.Reader["iguidhigh"]);
                                long highLong = Convert.ToInt64(reader.Reader["iguidlow"]);
                                syncBranch.Changesets.Add(GUIDStorer.GuidFromLongs(lowLong, highLong));
                            }
                        }
                        finally
                        {
                            reader.Close();
                        }

                        if (syncBranch.Changesets.Count == 0)
                            continue;

                        result.Add(syncBranch);
                    }
                    return result;
                }
                finally
                {
                    command.Parameters.Clear();
                    mDataConn.ReleaseCommand(conn, command);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Finds complete changesets on the branch that have no child on the same branch, using a
        /// left join that keeps only rows without a matching child. Example: with 10→11→12 and
        /// 11→13 on the branch, the result is 12 and 13. Full changeset info is then read by
        /// number.
        /// </summary>
        public List<ChangesetInfo> GetChangesetsWithoutChildrenOnBranch(RepId repId, long brId)
        {
            string query = string.Format(
                @"SELECT cs1.ichangesetid FROM changeset cs1 left join changeset cs2 on 
 cs1.ichangesetid = cs2.iparentid AND cs2.fidbranch = {0} WHERE 
 cs1.fidbranch = {0} AND 
 cs1.scomplete = 'T' AND 
 cs2.ichangesetid is null", brId);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            List<long> csIds = new List<long>();

            CmDataReader reader = null;

            try
            {
                reader = mDataConn.ExecuteReader(conn, query);
                while (reader.Read())
                {
                    csIds.Add(Convert.ToInt64(reader.Reader["ichangesetid"]));
                }
            }
            finally
            {
                mDataConn.ReleaseReader(reader);
                mDataConn.ReleaseConnection(conn);
            }

            return FindChangesetsByNumber(repId, csIds);
        }

        /// <summary>
        /// Finds a replication source by GUID, formatting both halves into the SQL with the same
        /// high and low pairing as the parameter lookups.
        /// </summary>
        public ReplicationSourceInfo GetReplicationSourceInfo(RepId repId, Guid sourceGuid)
        {
            long lowLong, highLong;
            GUIDStorer.GuidToLongs(sourceGuid, out lowLong, out highLong);

             string query = string.Format(
                    @"SELECT  rs.iobjid as iobjid, rs.sserver as sserver, rs.srepository as srepository, rs.iguidhigh, rs.iguidlow 
 FROM replicationsource rs 
 WHERE rs.iguidhigh = {0} 
   AND rs.iguidlow = {1} ",
                            lowLong,
                            highLong);

            return GetObjectForQuery<ReplicationSourceInfo>(
                repId, query, ObjectManager.GetReplicationSourceInfo);
        }

        /// <summary>
        /// Finds a replication source by server and repository name, both escaped into quoted
        /// literals; the first match is returned, or null.
        /// </summary>
        public ReplicationSourceInfo GetReplicationSourceInfo(RepId repId, String server, String repositoryName)
        {
             string query = string.Format(
                    @"SELECT  rs.iobjid as iobjid, rs.sserver as sserver, rs.srepository as srepository, rs.iguidhigh, rs.iguidlow 
 FROM replicationsource rs 
 WHERE rs.sserver = '{0}' 
   AND rs.srepository = '{1}' ",
                        mDataConn.GetStringEscaped(server),
                        mDataConn.GetStringEscaped(repositoryName));

            return GetObjectForQuery<ReplicationSourceInfo>(
                repId, query, ObjectManager.GetReplicationSourceInfo);
        }

        /// <summary>
        /// Returns distinct server names of replication sources, skipping null or empty names.
        /// </summary>
        public List<string> GetReplicationSourceServerNames(RepId repId)
        {
            string query = ("SELECT DISTINCT rs.sserver as sserver FROM replicationsource rs");

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            List<string> list = new List<string>();

            CmDataReader reader = null;

            try
            {
                reader = mDataConn.ExecuteReader(conn, query);
                string name = null;
                while (reader.Read())
                {
                    name = (string)ObjectManager.CheckNull(reader.Reader["sserver"]);
                    if (!String.IsNullOrEmpty(name))
                    {
                        list.Add(name);
                    }
                }
            }
            finally
            {
                mDataConn.ReleaseReader(reader);
                mDataConn.ReleaseConnection(conn);
            }

            return list;
        }

        #endregion Sync Methods

        /// <summary>
        /// MAX over no rows yields NULL, so a branch without changesets reads back as null or
        /// DBNull and counts as empty.
        /// </summary>
        public bool IsBranchEmpty(RepId repId, long brId)
        {
             string query = string.Format(
                "SELECT MAX(cs.ichangesetid) from changeset cs WHERE cs.fidbranch={0}", brId);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                object maxChangeset = mDataConn.ExecuteScalar(conn, query);

                return maxChangeset == null || maxChangeset == DBNull.Value;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Reads revision merges with no change-type filter, passing true for the reader's last
        /// flag; the overload with a change type passes false.
        /// </summary>
        public RevisionMerge[] GetRevisionMerges(RepId repId,
            long id, ObjectType type)
        {
            RevisionMergesReader reader =
                new RevisionMergesReader(mDataConn, this);

            return reader.GetRevisionMerges(repId, id, type,
                MergeChangeType.None, true);
        }

        /// <summary>
        /// Gathers four table counts on one connection and converts each to an unsigned 32-bit
        /// value.
        /// </summary>
        public virtual RepositoryUsageStats GetRepositoryUsage(RepId repId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                return new RepositoryUsageStats
                {
                    BranchesCount = Convert.ToUInt32(mDataConn.ExecuteScalar(conn, "SELECT count(iobjid) FROM branch")),
                    ChangesetsCount = Convert.ToUInt32(mDataConn.ExecuteScalar(conn, "SELECT count(iobjid) FROM changeset")),
                    ObjectsCount = Convert.ToUInt32(mDataConn.ExecuteScalar(conn, "SELECT count(iobjid) FROM object")),
                    RevisionsCount = Convert.ToUInt32(mDataConn.ExecuteScalar(conn, "SELECT count(iobjid) FROM revision"))
                };
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        public RevisionMerge[] GetRevisionMerges(RepId repId,
            long id, ObjectType type, MergeChangeType changeType)
        {
            RevisionMergesReader reader =
                new RevisionMergesReader(mDataConn, this);

            return reader.GetRevisionMerges(repId, id, type,
                changeType, false);
        }

        public List<RevisionMergeData> GetRevisionMergeDatas(
            RepId repId, long id, ObjectType type,
            MergeChangeType changeType)
        {
            RevisionMergesReader reader =
                new RevisionMergesReader(mDataConn, this);

            return reader.GetRevisionMergeDatas(repId, id, type,
                changeType);
        }

        /// <summary>
        /// True when at least one changeset row has this changeset number.
        /// </summary>
        public bool ChangesetExists(RepId repId, long csetId)
        {
             string query = string.Format(
                @"SELECT count(o.iobjid) 
                  FROM object o, changeset cs
                  WHERE o.iobjid = cs.iobjid AND 
                        cs.ichangesetid = {0}",
                    csetId);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                return mDataConn.ExecuteScalarInt64(conn, query)
                    > 0;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// True when a branch row exists for this object id.
        /// </summary>
        public bool BranchExists(RepId repId, long brId)
        {
             string query = string.Format(
                @"SELECT count(o.iobjid) 
                  FROM object o, branch br
                  WHERE o.iobjid = br.iobjid AND 
                        br.iobjid = {0}",
                    brId);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                return mDataConn.ExecuteScalarInt64(conn, query)
                    > 0;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Resolves the owner SEID of a changeset by number; null when no row or owner value is
        /// found.
        /// </summary>
        public SEID GetChangesetOwner(RepId repId, long csetId)
        {
            string query =
                 string.Format(@"SELECT o.fidowner 
                FROM object o, changeset cs
                 WHERE o.iobjid = cs.iobjid 
                    AND cs.ichangesetid = {0}", csetId);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                object fidOwner = ObjectManager.CheckNull(mDataConn.ExecuteScalar(
                   conn, query));

                if (fidOwner == null)
                    return null;

                return SeidReader.GetSeidFromId(
                    mDataConn, conn,
                    mRepositorySeidCache.GetCache(repId), Convert.ToInt64(fidOwner));
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Full branch path comes from BranchNameResolver with this instance as its data source.
        /// </summary>
        public string GetFullBranchName(RepId repId, long brId)
        {
            return BranchNameResolver.GetFullBranchName(
                repId, brId, this);
        }

        public List<ChangesetInfo> GetChangesetsOnBranch(RepId repId, long branchId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                return GetChangesetsOnBranch(conn, branchId);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Lists the item-level changes recorded for one merge link. When the source revision id is
        /// zero or less, the change carries only the destination item and type; otherwise it
        /// carries the source item, the revision id and the type. Rows whose needed item column is
        /// DBNull are skipped.
        /// </summary>
        public MergeChange[] GetMergeLinkChanges(RepId repId, long mergeLinkId)
        {
            List<MergeChange> changes = new List<MergeChange>();
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmCommand command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
                try
                {
                    string idFieldName = "" + mDataConn.GetParametersNamePrefix() + "mergeLinkId";
                    command.CommandText =
                        "SELECT rm.fidsourcerevision, rm.itype, rs.fiditem, rd.fiditem " +
                            "FROM revisionmerge rm " +
                                "LEFT JOIN revision rs ON rm.fidsourcerevision=rs.iobjid " +
                                "LEFT JOIN revision rd ON rm.fiddestinationrevision = rd.iobjid" +
                        " WHERE rm.fidlinkrealization=" + idFieldName;

                    IDataParameter idParam = command.CreateParameter();
                    idParam.ParameterName = idFieldName;
                    idParam.Value = mergeLinkId;
                    command.Parameters.Add(idParam);

                    CmDataReader reader = mDataConn.ExecuteReader(conn, command);
                    try
                    {
                        while (reader.Read())
                        {
                            MergeChangeType type = (MergeChangeType)Convert.ToInt16(
                                ObjectManager.CheckNull(reader.Reader[1]));

                            long revId = Convert.ToInt64(
                                ObjectManager.CheckNull(reader.Reader[0]));

                            if (revId <= 0)
                            {
                                if (reader.Reader[3] != DBNull.Value)
                                {
                                    changes.Add(new MergeChange(
                                        Convert.ToInt64(reader.Reader[3]),
                                        type));
                                }
                            }
                            else
                            {
                                if (reader.Reader[2] != DBNull.Value)
                                {
                                    changes.Add(new MergeChange(
                                        Convert.ToInt64(reader.Reader[2]),
                                        revId,
                                        type));
                                }
                            }
                        }

                        return changes.ToArray();
                    }
                    finally
                    {
                        mDataConn.ReleaseReader(reader);
                    }
                }
                finally
                {
                    command.Parameters.Clear();
                    mDataConn.ReleaseCommand(conn, command);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Returns the subset of revision ids that exist, one count query per id, ignoring input
        /// order and duplicates.
        /// </summary>
        public virtual HashSet<long> GetExistingRevisions(RepId repId, IList<long> revIds)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmCommand command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
                string idFieldName = "" + mDataConn.GetParametersNamePrefix() + "id";
                command.CommandText =
                    "SELECT count(iobjid) FROM revision r" +
                    " WHERE iobjid=" + idFieldName;

                try
                {
                    command.Parameters.Clear();

                    IDataParameter revId = command.CreateParameter();
                    revId.ParameterName = idFieldName;
                    command.Parameters.Add(revId);

                    HashSet<long> ret = new HashSet<long>();
                    foreach (long id in revIds)
                    {
                        revId.Value = id;
                        object resultRecords = command.ExecuteScalar();
                        if (Convert.ToInt32(resultRecords) > 0)
                            ret.Add(id);
                    }
                    return ret;
                }
                finally
                {
                    command.Parameters.Clear();

                    mDataConn.ReleaseCommand(conn, command);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Hands owner resolution to ObjectOwnerCalculator with the repository's SEID cache and the
        /// open connection.
        /// </summary>
        void CalculateRepOwner(RepId repId, CmConnection conn, object result)
        {
            ObjectOwnerCalculator.CalculateRepOwner(
                mRepositorySeidCache.GetCache(repId),
                mDataConn, conn, result);
        }

        /// <summary>
        /// Fills the requested revision infos either from a full-table read or through
        /// parameterized lookups, as ReadRevisionFromFullTable.NeedsToReadFullTable decides from
        /// the config and request.
        /// </summary>
        internal virtual void ReadRevisionInfos(
            RepId repId,
            Dictionary<long, RevisionInfo> readRevInfos)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                if (ReadRevisionFromFullTable.NeedsToReadFullTable(
                        mDataConn.Config,
                        readRevInfos))
                {
                    ReadRevisionFromFullTable.Read(conn, repId, readRevInfos, mDataConn);
                    return;
                }

                ReadRevisionFromParameters.Read(conn, repId, readRevInfos, mDataConn);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// For each item id, takes the item's revision with the highest object id and returns that
        /// revision's changeset. Negative item ids are skipped, as are negative scalar results, so
        /// the result can be shorter than itemIds.
        /// </summary>
        internal virtual List<LastItemNameResolver.LastItemCset> GetLastCsetForItems(
            RepId repId, long[] itemIds)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmCommand command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
                try
                {
                    command.Parameters.Clear();

                    String itemIdFieldName = "" + mDataConn.GetParametersNamePrefix() + "itemId";

                    command.CommandText = "select r.fidchangeset " +
                        "  from revision r " +
                        "        inner join " +
                        "           (select max(r_aux.iobjid) as iobjid" +
                        "              from revision r_aux" +
                        "             where r_aux.fiditem=" + itemIdFieldName +
                        ") last_rev " +
                        "        on r.iobjid=last_rev.iobjid";

                    IDataParameter itemIdParam = command.CreateParameter();
                    itemIdParam.ParameterName = itemIdFieldName;
                    command.Parameters.Add(itemIdParam);

                    List<LastItemNameResolver.LastItemCset> res = new List<LastItemNameResolver.LastItemCset>(itemIds.Length);

                    foreach (long itemId in itemIds)
                    {
                        if (itemId < 0)
                            continue;

                        itemIdParam.Value = itemId;
                        long csetId = mDataConn.ExecuteScalarInt64(conn, command);

                        if (csetId >= 0)
                            res.Add(new LastItemNameResolver.LastItemCset(itemId, csetId));
                    }

                    return res;
                }
                finally
                {
                    command.Parameters.Clear();
                    mDataConn.ReleaseCommand(conn, command);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Loads every changeset of a branch on the caller's connection, using conn.RepId for the
        /// builder. On failure the query text and message are logged under Sql, the stack trace at
        /// debug level, and the exception is rethrown. Command and reader are released here; the
        /// connection is not.
        /// </summary>
        List<ChangesetInfo> GetChangesetsOnBranch(CmConnection conn, long branchId)
        {
            CmCommand cmd = mDataConn.CreateCommand(
                conn, EnumCommandType.cmdNormal);

            List<ChangesetInfo> result = new List<ChangesetInfo>();

            CmDataReader reader = null;

            try
            {
                string idFieldName = ("" + mDataConn.GetParametersNamePrefix()) + "branchid";

                cmd.CommandText = string.Format(
                     @"SELECT  o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                o.fidacl as fidacl , o.scomment as scomment , 
                o.iguidhigh as iguidhigh, o.iguidlow as iguidlow , 
                cs.iobjid as iobjid, cs.ichangesetid as ichangesetid, cs.fidbranch as fidbranch, cs.iparentid as iparentid, cs.scomplete as scomplete, cs.fidrootrevision as fidrootrevision
 FROM changeset cs INNER JOIN object o ON o.iobjid = cs.iobjid 
 WHERE cs.fidbranch = {0}", idFieldName);

                IDbDataParameter parambranchId = cmd.CreateParameter();
                parambranchId.ParameterName = idFieldName;
                parambranchId.Value = branchId;
                cmd.Parameters.Add(parambranchId);

                reader = mDataConn.ExecuteReader(conn, cmd);

                while (reader.Reader.Read())
                {
                    result.Add(ObjectManager.GetChangesetInfo(conn.RepId, reader));
                }

                return result;
            }
            catch (Exception ex)
            {
                mLogSql.ErrorFormat(
                    "Error in GetChangesetsInBranch " +
                        "with query \"{0}\": {1}",
                    cmd.CommandText, ex.Message);

                mLogSql.Debug(ex.StackTrace);

                throw;
            }
            finally
            {
                cmd.Parameters.Clear();
                mDataConn.ReleaseCommand(conn, cmd);
                mDataConn.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// Groups changesets by their ParentId value, keyed by changeset number, so FindDescendants
        /// can look up children by a parent's ChangesetId.
        /// </summary>
        private Dictionary<long, List<ChangesetInfo>> IndexByParent(List<ChangesetInfo> csets)
        {
            Dictionary<long, List<ChangesetInfo>> csetsByParent = new Dictionary<long, List<ChangesetInfo>>();
            foreach (ChangesetInfo cset in csets)
            {
                List<ChangesetInfo> children;
                if (!csetsByParent.TryGetValue(cset.ParentId, out children))
                {
                    children = new List<ChangesetInfo>();
                    csetsByParent.Add(cset.ParentId, children);
                }
                children.Add(cset);
            }
            return csetsByParent;
        }

        /// <summary>
        /// Breadth-first walk from the selected changeset through the parent index; the selected
        /// changeset comes first in the result, followed by its descendants level by level.
        /// </summary>
        private List<ChangesetInfo> FindDescendants(ChangesetInfo selectedCset, Dictionary<long, List<ChangesetInfo>> csetsByParent)
        {
            var descendants = new List<ChangesetInfo>();
            var queue = new Queue<ChangesetInfo>();
            queue.Enqueue(selectedCset);
            while (queue.Count > 0)
            {
                ChangesetInfo queuedCset = queue.Dequeue();
                descendants.Add(queuedCset);
                List<ChangesetInfo> children;
                if (csetsByParent.TryGetValue(queuedCset.ChangesetId, out children))
                {
                    foreach (ChangesetInfo child in children)
                    {
                        queue.Enqueue(child);
                    }
                }
            }
            return descendants;
        }

        /// <summary>
        /// Receives the timing lines written by GetListForQuery.
        /// </summary>
        private static readonly ILog logUpdatePerf =
            LogManager.GetLogger("UpdatePerf");

        /// <summary>
        /// Receives fatal messages for GUIDs found twice while building GUID tables.
        /// </summary>
        private static readonly ILog logReplication =
            LogManager.GetLogger("Replication");

        /// <summary>
        /// Receives errors about dangling references and failed branch changeset reads.
        /// </summary>
        private static readonly ILog mLogSql =
            LogManager.GetLogger("Sql");

        /// <summary>
        /// Receives the text of every ad hoc query run through ExecuteRepositoryQuery and
        /// ExecuteRepositoriesQuery.
        /// </summary>
        private static readonly ILog logQuery =
            LogManager.GetLogger("Query");

        /// <summary>
        /// Builds one object from the current reader row; every row-mapping helper in this class
        /// takes one of these.
        /// </summary>
        internal delegate T HandleResultDelegate<T>(
            RepId repId,
            CmDataReader cmreader);

        internal delegate void ProcessQueryForIdsDelegate<T>(
            RepId repId,
            CmDataReader cmReader,
            IList<T> result);
    }
}
