/*
 * Writes repository metadata to a SQL database: it creates, updates and deletes attributes,
 * branches, changesets, labels (markers), links, move and link realizations, reviews, secured
 * paths, replication records and triggers. Most single-object creates build a RepObject with
 * CreateNewRepObject, write the shared "object" row through SaveRepObject, and then write the
 * type-specific row through DoUpdateObject, all on one repository connection that a finally block
 * releases. Most deletes go through DeleteObjectsFromTable, which removes each id from both
 * "object" and the type table. Most full deletes take a repository sequence snapshot after the
 * connection is released. Bulk replication saves hand the object rows to RepObjectStorer and the
 * type rows to BlockStorer. Initialize must run before any other member, because it sets every
 * field those paths read.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Data.Sequence;
using Codice.CM.Data.TreeReader.Cache.Local;
using Codice.CM.Data.Security;

namespace Codice.CM.Data
{
    /// <summary>
    /// Abstract store that implements both the per-object and the block (bulk) data store
    /// interfaces. Derived classes can override Initialize, CreateBinaryParam,
    /// DeleteChangesetRevisionsFull, DeleteItemDataEntries, UpdateChildItemsForRevId,
    /// RemoveDirectoryChildrenData and the bulk Save* methods, for example to change how binary
    /// parameters or data rows are handled on a given database.
    /// </summary>
    internal abstract class SqlDataStore : IDataStore, IBlockDataStore
    {
        /// <summary>
        /// Stores the shared services and builds the two helper stores. The BlobStore gets this
        /// instance, and BlockStorer gets the same BlobStore viewed through its
        /// BlockStorer.ISaveDirectoryChildren interface. Because the helpers are created from the
        /// passed connection and query, a second call replaces them with new instances rather than
        /// reusing the old ones.
        /// </summary>
        internal virtual void Initialize(
            DataConnection dataConn,
            IDataManager dataManager,
            IRepositoryQuery repositoryQuery,
            SqlDataQuery dataQuery,
            SeidStore seidStore,
            SeidCache repositoriesSeidCache,
            RepositorySeidCache repositorySeidCache,
            RepositoryAclIdCache repositoryAclIdCache)
        {
            mDataConn = dataConn;
            mDataManager = dataManager;
            mRepositoryQuery = repositoryQuery;
            mDataQuery = dataQuery;
            mSeidStore = seidStore;

            // The blob store is built before BlockStorer because BlockStorer takes it as a
            // constructor argument.
            mBlobStore = new BlobStore(dataConn, this, dataQuery);

            // The "as" cast yields null if the blob store does not implement
            // ISaveDirectoryChildren; BlockStorer then receives null for that argument.
            mBlockStorer = new BlockStorer(
                mDataConn,
                mDataQuery,
                mBlobStore as BlockStorer.ISaveDirectoryChildren,
                seidStore);

            // The three caches are kept as given. They are used later to translate owners to seid
            // ids, and to record ACL ids per repository, on every object save.
            mRepositoriesSeidCache = repositoriesSeidCache;
            mRepositorySeidCache = repositorySeidCache;
            mRepositoryAclIdCache = repositoryAclIdCache;
        }

        /// <summary>
        /// Builds the in-memory base record that every created object shares; nothing is written to
        /// the database here. The timestamp is the current server time and the GUID is new. Callers
        /// replace either one afterwards when replicated values are supplied. An id of -1 means
        /// "allocate one"; any other value is used as given.
        /// </summary>
        RepObject CreateNewRepObject(
            RepId repId,
            ObjectType type,
            long id,
            string name,
            string comment,
            long aclId,
            SEID owner)
        {
            RepObject ro = new RepObject();

            // Example: id -1 asks the repository's object sequence for the next id. id 42 keeps
            // 42, so a caller that supplies an id must ensure it is not already in use.
            ro.ObjId = id == -1 ? mDataQuery.GetNextRepositoryObjectId(repId) : id;
            // The enum value is narrowed to short, the width of the type column.
            ro.Type = (short)type;
            ro.Name = name;
            ro.Comment = comment;
            ro.TimeStamp = SystemDateTime.GetDateTime();
            ro.FIdAcl = aclId;
            ro.Owner = owner;
            ro.GUID = Guid.NewGuid();

            return ro;
        }

        /// <summary>
        /// Creates an attribute definition and returns its description. A nonzero utcTimeTicks or a
        /// non-empty guid overrides the generated timestamp or GUID, so replicated attributes keep
        /// their source values. The returned info is built from the RepObject after saving, so it
        /// carries the allocated id and the owner reference as translated by SaveRepObject.
        /// </summary>
        public AttributeInfo CreateAttribute(
            RepId repId,
            long id,
            string name,
            string comment,
            ulong utcTimeTicks,
            System.Guid guid,
            long aclId,
            SEID owner,
            long replicationLogId)
        {
            RepObject ro = CreateNewRepObject(
                repId, ObjectType.Attribute, id, name, comment, aclId, owner);

            // Zero means "no timestamp supplied". Any other value is taken as DateTime ticks; the
            // ulong is cast to long, and the resulting DateTime has an unspecified Kind.
            if (utcTimeTicks != 0)
                ro.TimeStamp = new System.DateTime((long)utcTimeTicks);
            // Guid.Empty acts as the "not supplied" marker, so an all-zero GUID can never be
            // stored through this path.
            if (!guid.Equals(Guid.Empty))
                ro.GUID = guid;

            // Stored in the object row's fidreplicationlog column on insert only; later updates
            // never change it.
            ro.FIdReplicationLog = replicationLogId;

            // Released in the finally block whether the saves succeed or throw.
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                // The base row goes first. SaveRepObject also resolves the owner to a seid id and
                // records the ACL id in the cache, and the attribute row reuses the same ObjId.
                SaveRepObject(repId, ro, conn, true);

                // The attribute row carries only the id and name; the comment lives in the object
                // row.
                CMAttribute attr = new CMAttribute();
                attr.ObjId = ro.ObjId;
                attr.Name = name;

                // DoUpdateObject routes CMAttribute to SaveAttribute as an insert.
                DoUpdateObject(repId, conn, attr, true);

                AttributeInfo aInfo = new AttributeInfo();
                aInfo.RepId = repId;
                aInfo.Id = ro.ObjId;
                aInfo.Name = ro.Name;
                aInfo.Comment = comment;
                aInfo.GUID = ro.GUID;
                aInfo.Owner = ro.Owner;
                aInfo.UtcTimeStamp = ro.TimeStamp;
                return aInfo;
            }
            catch (Exception ex)
            {
                // Logs the message and stack trace, then rethrows the same exception so callers
                // see the original failure; the finally block still releases the connection.
                mLog.ErrorFormat("Error in CreateAttribute. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Creates one value of an attribute on a source object and returns the new object id. The
        /// id is always allocated, the name and comment are empty, and the ACL id is -1. The
        /// attribute id and the source object id are stored as given, without checking that they
        /// exist.
        /// </summary>
        public long CreateAttributeRealization(
            RepId repId,
            long attrId,
            long srcObj,
            string value,
            ulong utcTimeTicks,
            Guid guid,
            SEID owner,
            long replicationLogId)
        {
            RepObject ro = CreateNewRepObject(
                repId, ObjectType.AttributeRealization, -1, string.Empty,
                string.Empty, -1, owner);

            // Same override rules as CreateAttribute: Guid.Empty and zero ticks keep the generated
            // values.
            if (!guid.Equals(Guid.Empty))
                ro.GUID = guid;

            ro.FIdReplicationLog = replicationLogId;

            if (utcTimeTicks != 0)
                ro.TimeStamp = new System.DateTime((long)utcTimeTicks);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                SaveRepObject(repId, ro, conn, true);

                AttributeRealization ar = new AttributeRealization();

                // The realization row is keyed by the object id allocated in CreateNewRepObject
                // and set on ro by SaveRepObject's caller chain above.
                ar.ObjId = ro.ObjId;
                ar.FIdAttribute = attrId;
                ar.FIdSourceObject = srcObj;
                // The value is escaped by SaveAttributeRealization before it is embedded in the
                // statement.
                ar.Value = value;

                DoUpdateObject(repId, conn, ar, true);

                return ro.ObjId;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in CreateAttribute. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Creates a changeset and returns its object id, which is distinct from csetId, the
        /// changeset number. The timestamp always comes from the timeStamp argument. The GUID is
        /// random except for changeset number 0, which gets the fixed InternalGuids.ChangesetZero
        /// value.
        /// </summary>
        public long CreateChangeset(
            RepId repId,
            long csetId,
            String comment,
            long brId,
            DateTime timeStamp,
            long parentCset,
            bool bIsComplete,
            long rootRevId,
            SEID owner)
        {
            // Changesets have an empty name in the object row; only the comment is meaningful
            // there.
            RepObject ro = CreateNewRepObject(
                repId, ObjectType.ChangeSet, -1, "", comment, -1, owner);
            ro.TimeStamp = timeStamp;
            // Only the number 0 triggers the fixed GUID; every other number keeps the random one.
            if (csetId == 0)
                ro.GUID = InternalGuids.ChangesetZero;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                SaveRepObject(repId, ro, conn, true);

                // bIsComplete and rootRevId are written as given. UpdateChangesetAsComplete can
                // set them later for a changeset created incomplete.
                Changeset cs = new Changeset();
                cs.ObjId = ro.ObjId;
                cs.IChangesetId = csetId;
                cs.FIdBranch = brId;
                cs.IParentId = parentCset;
                cs.bIsComplete = bIsComplete;
                cs.FIdRootRevision = rootRevId;

                DoUpdateObject(repId, conn, cs, true);

                return ro.ObjId;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in CreateChangeset. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Creates a branch and returns its info. The name is written both to the object row
        /// (through CreateNewRepObject) and to the branch row. csetId is stored as the branch head
        /// changeset, and parentId as the parent branch.
        /// </summary>
        public BranchInfo CreateBranch(
            RepId repId,
            long csetId,
            String name,
            long parentId,
            String comment,
            ulong utcTimeTicks,
            System.Guid guid,
            long aclId,
            SEID owner)
        {
            // The ACL id passed here ends up in the object row and in the repository ACL id cache.
            RepObject ro = CreateNewRepObject(
                repId, ObjectType.Branch, -1, name, comment, aclId, owner);

            if (utcTimeTicks != 0)
                ro.TimeStamp = new System.DateTime((long)utcTimeTicks);

            if (!guid.Equals(Guid.Empty))
                ro.GUID = guid;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                SaveRepObject(repId, ro, conn, true);

                Branch branch = new Branch();
                branch.ObjId = ro.ObjId;
                branch.Name = name;
                branch.FIdParent = parentId;
                branch.IChangesetId = csetId;

                DoUpdateObject(repId, conn, branch, true);

                // The returned info mirrors the inputs plus the allocated id, GUID, translated
                // owner and final timestamp.
                BranchInfo brInfo = new BranchInfo();
                brInfo.RepId = repId;
                brInfo.Id = ro.ObjId;
                brInfo.GUID = ro.GUID;
                brInfo.Comment = comment;
                brInfo.ParentBranch = parentId;
                brInfo.Changeset = csetId;
                brInfo.Owner = ro.Owner;
                brInfo.Name = name;
                brInfo.ParentBranch = parentId;
                brInfo.Changeset = csetId;
                brInfo.UtcTimeStamp = ro.TimeStamp;
                return brInfo;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in CreateBranch. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Creates a label (marker) on a changeset and returns its info. There is no guid or
        /// replication log argument, so the GUID is always newly generated, and fidreplicationlog
        /// keeps the RepObject default.
        /// </summary>
        public MarkerInfo CreateMarker(
            RepId repId,
            string name,
            long csetId,
            String comment,
            ulong utcTimeTicks,
            long aclId,
            SEID owner)
        {
            RepObject ro = CreateNewRepObject(
                repId, ObjectType.Marker, -1, name, comment, aclId, owner);

            // A nonzero value replaces the current-time default; zero keeps it.
            if (utcTimeTicks != 0)
                ro.TimeStamp = new System.DateTime((long)utcTimeTicks);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                SaveRepObject(repId, ro, conn, true);

                // The marker row stores the name and the changeset id; the comment stays in the
                // object row.
                Marker marker = new Marker();
                marker.ObjId = ro.ObjId;
                marker.FIdChangeset = csetId;
                marker.Name = name;

                DoUpdateObject(repId, conn, marker, true);

                MarkerInfo mInfo = new MarkerInfo();
                mInfo.Name = marker.Name;
                mInfo.RepId = repId;
                mInfo.Id = ro.ObjId;
                mInfo.GUID = ro.GUID;
                mInfo.Comment = comment;
                mInfo.Changeset = csetId;
                mInfo.Owner = ro.Owner;
                mInfo.UtcTimeStamp = ro.TimeStamp;
                return mInfo;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in CreateMarker. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Records that an item moved from one path and directory revision to another, and returns
        /// the new object id. Paths are stored escaped, and the revision ids are stored as given.
        /// </summary>
        public long CreateMoveRealization(
            RepId repId,
            long itemId,
            string srcPath,
            long srcDirRevId,
            string dstPath,
            long dstDirRevId,
            ulong utcTimeTicks,
            System.Guid guid,
            SEID owner)
        {
            RepObject ro = CreateNewRepObject(
                repId, ObjectType.MoveRealization, -1, string.Empty, string.Empty,
                -1, owner);

            // Same override rules as the other creates: zero ticks and Guid.Empty keep the
            // generated values.
            if (utcTimeTicks != 0)
                ro.TimeStamp = new System.DateTime((long)utcTimeTicks);

            if (!guid.Equals(System.Guid.Empty))
                ro.GUID = guid;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                SaveRepObject(repId, ro, conn, true);

                MoveRealization mr = new MoveRealization();
                // All six move fields go into one insert in SaveMoveRealization.
                mr.ObjId = ro.ObjId;
                mr.SourceCMPath = srcPath;
                mr.FIdSourceDirectoryRevision = srcDirRevId;
                mr.DestinationCMPath = dstPath;
                mr.FIdDestinationDirectoryRevision = dstDirRevId;
                mr.FIdItem = itemId;

                DoUpdateObject(repId, conn, mr, true);

                return ro.ObjId;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in CreateMoveRealization. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Creates an instance of a link between two objects (src and dst) and returns its object
        /// id. The id may be supplied by the caller or be -1 to allocate one.
        /// </summary>
        public long CreateLinkRealization(
            RepId repId,
            long id,
            long linkId,
            long src,
            long dst,
            ulong utcTimeTicks,
            System.Guid guid,
            SEID owner)
        {
            RepObject ro = CreateNewRepObject(
                repId, ObjectType.LinkRealization, id, string.Empty, string.Empty,
                -1, owner);

            if (!guid.Equals(System.Guid.Empty))
                ro.GUID = guid;

            if (utcTimeTicks != 0)
                ro.TimeStamp = new System.DateTime((long)utcTimeTicks);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                SaveRepObject(repId, ro, conn, true);

                LinkRealization lr = new LinkRealization();
                lr.FIdLink = linkId;
                lr.FIdSourceObject = src;
                lr.FIdDestinationObject = dst;
                lr.ObjId = ro.ObjId;
                // The GUID and replication log id are set on the realization object, but
                // SaveLinkRealization writes only the id, link, source and destination columns.
                lr.GUID = ro.GUID;
                lr.FIdReplicationLog = -1;

                DoUpdateObject(repId, conn, lr, true);

                return ro.ObjId;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in CreateLinkRealization. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Creates a link type by name and returns its info. An id of -1 allocates a new id; any
        /// other id is kept.
        /// </summary>
        public LinkInfo CreateLink(
            RepId repId,
            long id,
            string name,
            string comment,
            ulong utcTimeTicks,
            System.Guid guid,
            long aclId,
            SEID owner)
        {
            RepObject ro = CreateNewRepObject(
                repId, ObjectType.Link, id, name, comment, aclId, owner);

            // CreateNewRepObject has already applied the same id rule, so this assignment leaves
            // ObjId unchanged.
            if (id != -1)
                ro.ObjId = id;

            if (!guid.Equals(System.Guid.Empty))
                ro.GUID = guid;

            if (utcTimeTicks != 0)
                ro.TimeStamp = new System.DateTime((long)utcTimeTicks);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                SaveRepObject(repId, ro, conn, true);

                // Only the id and name reach the link table through SaveLink.
                Link lnk = new Link();
                lnk.ObjId = ro.ObjId;
                lnk.GUID = ro.GUID;
                lnk.Name = name;
                lnk.FIdReplicationLog = -1;

                DoUpdateObject(repId, conn, lnk, true);

                // Name and comment are read back from the RepObject, which holds the values
                // written to the object row.
                LinkInfo lInfo = new LinkInfo();
                lInfo.RepId = repId;
                lInfo.Id = ro.ObjId;
                lInfo.Name = ro.Name;
                lInfo.Comment = ro.Comment;
                lInfo.GUID = ro.GUID;
                lInfo.Owner = ro.Owner;
                lInfo.UtcTimeStamp = ro.TimeStamp;
                return lInfo;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in CreateLink. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Creates a code review and returns its object id. The object row gets the current time as
        /// timestamp, while modified goes to the review row's dmodified column. Saving the review
        /// also stores the assignee as a reviewer in reviewuser when one is given.
        /// </summary>
        public long CreateReview(
            RepId repId,
            long id,
            string title,
            long targetId,
            int status,
            SEID assignee,
            int targetType,
            System.DateTime modified,
            long replicationLogId,
            System.Guid guid,
            SEID owner)
        {
            // The id may be caller-supplied or -1; name and comment are empty, and the ACL id is
            // -1.
            RepObject ro = CreateNewRepObject(
                repId, ObjectType.Review, id, string.Empty, string.Empty, -1, owner);

            if (!guid.Equals(System.Guid.Empty))
            {
                ro.GUID = guid;
            }

            // Unlike several other creates, the review's replication log id is always copied to
            // the object row.
            ro.FIdReplicationLog = replicationLogId;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                SaveRepObject(repId, ro, conn, true);

                Review review = new Review();
                review.ObjId = ro.ObjId;
                review.Title = title;
                review.FIdTarget = targetId;
                review.Status = status;
                review.Assignee = assignee;
                review.TargetType = targetType;
                review.ModifiedTimeStamp = modified;

                // Routed to SaveReview as an insert. That first writes the reviewuser row for the
                // assignee, then the review row with both lock flags set to 'F'.
                DoUpdateObject(repId, conn, review, true);

                return ro.ObjId;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in CreateReview. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Creates a review comment and returns its object id. The comment text is stored as the
        /// object row's comment, so it is subject to the configured comment length limit in
        /// SaveRepObject. The reviewcomment row holds the review, revision, location, changeset,
        /// parent comment, type and applied-in changeset.
        /// </summary>
        public long CreateCodeReviewComment(
            RepId repId,
            long reviewId,
            string commentText,
            CodeReviewCommentType type,
            long parentCommentId,
            long revisionId,
            string locationSpec,
            long changesetId,
            long appliedInChangesetId,
            ulong utcTimeTicks,
            long replicationLogId,
            Guid guid,
            SEID owner)
        {
            // The id is always allocated, and the comment text goes into the object row's scomment
            // column.
            RepObject ro = CreateNewRepObject(
                repId, ObjectType.ReviewComment, -1, string.Empty, commentText,
                -1, owner);

            if (!guid.Equals(Guid.Empty))
                ro.GUID = guid;

            if (utcTimeTicks != 0)
                ro.TimeStamp = new System.DateTime((long)utcTimeTicks);

            ro.FIdReplicationLog = replicationLogId;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                SaveRepObject(repId, ro, conn, true);

                ReviewComment comment = new ReviewComment();
                comment.ObjId = ro.ObjId;
                comment.FIdReview = reviewId;
                comment.FIdRevision = revisionId;
                comment.LocationSpec = locationSpec;
                comment.FIdChangeset = changesetId;
                comment.FIdParentComment = parentCommentId;
                comment.FIdAppliedInChangeset = appliedInChangesetId;
                // The comment type is stored as a byte in the itype column.
                comment.Type = type;

                DoUpdateObject(repId, conn, comment, true);

                return ro.ObjId;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in CreateReviewComment. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Shortcut for a plain comment. It calls CreateCodeReviewComment with type Comment and -1
        /// for the parent comment, the changeset and the applied-in changeset.
        /// </summary>
        public long CreateReviewComment(
            RepId repId,
            long reviewId,
            long revisionId,
            string locationSpec,
            string commentText,
            ulong utcTimeTicks,
            long replicationLogId,
            Guid guid,
            SEID owner)
        {
            return CreateCodeReviewComment(
                repId,
                reviewId,
                commentText,
                CodeReviewCommentType.Comment,
                -1L,
                revisionId,
                locationSpec,
                -1L,
                -1L,
                utcTimeTicks,
                replicationLogId,
                guid,
                owner);
        }

        /// <summary>
        /// Creates a secured path entry with the given ACL and returns its object id. It takes no
        /// timestamp or GUID arguments, so both are generated.
        /// </summary>
        public long CreateSecuredPath(
            RepId repId,
            string path,
            string tag,
            long aclId,
            SEID owner)
        {
            RepObject ro = CreateNewRepObject(
                repId, ObjectType.SecuredPath, -1, string.Empty, string.Empty,
                aclId, owner);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                SaveRepObject(repId, ro, conn, true);

                // Path and tag are escaped by SaveSecuredPath before embedding.
                SecuredPathData spd = new SecuredPathData();
                spd.ObjId = ro.ObjId;
                spd.Path = path;
                spd.Tag = tag;

                DoUpdateObject(repId, conn, spd, true);

                return ro.ObjId;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in CreateSecuredPath. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Returns an empty string for branches and the given name for every other object type.
        /// </summary>
        string GetObjectName(ObjectType type, string name)
        {
            if (type == ObjectType.Branch)
                return string.Empty;
            return name;
        }

        /// <summary>
        /// Inserts or updates the attribute row by ObjId. The name is escaped with GetStringEscaped
        /// and placed inside single quotes in the statement text.
        /// </summary>
        protected void SaveAttribute(CMAttribute target, CmConnection conn, bool isNew)
        {
            string query = string.Empty;

            if (isNew)
            {
                query = string.Format("INSERT INTO attribute (iobjid, sname) " +
                    "VALUES ({0}, '{1}')",
                    target.ObjId, mDataConn.GetStringEscaped(target.Name));
            }
            else
            {
                query = string.Format("UPDATE attribute SET sname = '{0}' " +
                    "WHERE iobjid = {1} ",
                    mDataConn.GetStringEscaped(target.Name),
                    target.ObjId);
            }

            mDataConn.ExecuteNonQuery(conn, query);
        }

        /// <summary>
        /// Inserts or updates the attribute realization row. Only the value is escaped; the ids are
        /// formatted directly. In the update, placeholder {0} is the id used in the WHERE clause,
        /// and {1}..{3} are the new column values.
        /// </summary>
        protected void SaveAttributeRealization(AttributeRealization target,
                                                              CmConnection conn,
                                                              bool isNew)
        {
            string query = string.Empty;

            if (isNew)
            {
                query = string.Format("INSERT INTO attributerealizations (iobjid, " +
                    "fidattribute, fidsourceobject, svalue) " +
                    "VALUES ({0}, '{1}', '{2}', '{3}')",
                    target.ObjId, target.FIdAttribute,
                    target.FIdSourceObject,
                    mDataConn.GetStringEscaped(target.Value));
            }
            else
            {
                query = string.Format("UPDATE attributerealizations " +
                    "SET fidattribute = '{1}', fidsourceobject = '{2}', " +
                    "svalue = '{3}' " +
                    "WHERE iobjid = {0}",
                    target.ObjId, target.FIdAttribute,
                    target.FIdSourceObject,
                    mDataConn.GetStringEscaped(target.Value));
            }

            mDataConn.ExecuteNonQuery(conn, query);
        }

        /// <summary>
        /// Creates a binary-typed parameter whose name carries the provider's parameter prefix. It
        /// is not added to the command; the caller must add it and assign its data. It is virtual
        /// so a provider-specific store can configure the parameter differently.
        /// </summary>
        internal virtual IDbDataParameter CreateBinaryParam(
            CmCommand command, string paramName)
        {
            IDbDataParameter binDataPar = command.CreateParameter();
            binDataPar.ParameterName =
                mDataConn.GetParametersNamePrefix() + paramName;
            binDataPar.DbType = DbType.Binary;

            return binDataPar;
        }

        /// <summary>
        /// Inserts or updates the branch row. The smart flag is written only on insert, so an
        /// update leaves ssmart as it was. The execution time is logged in milliseconds to the
        /// BranchHandler log.
        /// </summary>
        protected void SaveBranch(RepId repId,
                                   Branch target,
                                   CmConnection conn,
                                   bool isNew)
        {
            string query = string.Empty;
            // Booleans are stored as the characters "T" or "F" rather than as a numeric flag.
            string smart = target.bIsSmart ? "T" : "F";

            if (isNew)
            {
                query = string.Format("INSERT INTO branch (iobjid, " +
                    "sname, fidparent, ssmart, ichangesetid) " +
                    "VALUES ({0}, '{1}', {2}, '{3}', {4})",
                    target.ObjId, mDataConn.GetStringEscaped(target.Name),
                    target.FIdParent, smart,
                    target.IChangesetId);
            }
            else
            {
                // Updates rewrite the name, parent and head changeset together, so callers load
                // the branch first to avoid overwriting the other fields (see RenameBranch and
                // UpdateBranchHead).
                query = string.Format("UPDATE branch SET sname = '{1}', " +
                    "fidparent = {2}, ichangesetid = {3} " +
                    "WHERE iobjid = {0}",
                    target.ObjId, mDataConn.GetStringEscaped(target.Name),
                    target.FIdParent,
                    target.IChangesetId);
            }

            // Environment.TickCount is a millisecond counter; the difference after the call gives
            // the elapsed time.
            int tm = Environment.TickCount;
            mDataConn.ExecuteNonQuery(conn, query);
            mBranchHandlerLog.DebugFormat(
                "Update branch in db: {0}ms", Environment.TickCount - tm);
        }

        /// <summary>
        /// Inserts or updates a move realization row. Both paths are escaped, and all numeric ids
        /// are formatted directly into the statement.
        /// </summary>
        protected void SaveMoveRealization(
            MoveRealization target, CmConnection conn, bool isNew)
        {
            string query = string.Empty;

            if (isNew)
            {
                query = string.Format("INSERT INTO moverealization (iobjid, " +
                    "fiditem, fidsourcedirrev, ssourcecmpath, " +
                    "fiddestinationdirrev, sdestinationcmpath) " +
                    "VALUES ({0}, {1}, {2}, '{3}', {4}, '{5}')",
                    target.ObjId, target.FIdItem,
                    target.FIdSourceDirectoryRevision,
                    mDataConn.GetStringEscaped(target.SourceCMPath),
                    target.FIdDestinationDirectoryRevision,
                    mDataConn.GetStringEscaped(target.DestinationCMPath));
            }
            else
            {
                query = string.Format("UPDATE moverealization SET " +
                    "fiditem = {1}, fidsourcedirrev = {2}, ssourcecmpath = '{3}', " +
                    "fiddestinationdirrev = {4}, sdestinationcmpath = '{5}'" +
                    "WHERE iobjid = {0}",
                    target.ObjId, target.FIdItem,
                    target.FIdSourceDirectoryRevision,
                    mDataConn.GetStringEscaped(target.SourceCMPath),
                    target.FIdDestinationDirectoryRevision,
                    mDataConn.GetStringEscaped(target.DestinationCMPath));
            }
            mDataConn.ExecuteNonQuery(conn, query);
        }

        /// <summary>
        /// Saves a replication source on its own connection. An ObjId of -1 marks a new source: an
        /// id is allocated and written back into the passed object before the insert. Any other id
        /// means update. No object row is written for replication sources.
        /// </summary>
        public void SaveReplicationSource(RepId repId, ReplicationSource source)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                bool bIsNew = source.ObjId == -1;
                if (bIsNew)
                    source.ObjId = mDataQuery.GetNextRepositoryObjectId(repId);
                SaveReplicationSource(source, conn, bIsNew);
            }
            finally { mDataConn.ReleaseConnection(conn); }
        }

        /// <summary>
        /// Writes the replicationsource row. The GUID is stored as two 64-bit columns, iguidhigh
        /// and iguidlow, produced by GUIDStorer.
        /// </summary>
        void SaveReplicationSource(ReplicationSource target,
                                   CmConnection conn,
                                   bool bIsNew)
        {
            string query = string.Empty;

            long high, low;
            // Splits the 128-bit GUID into two longs, so it can be stored in integer columns on
            // every provider.
            GUIDStorer.GuidToLongs(target.GUID, out high, out low);

            if (bIsNew)
            {
                query = string.Format("INSERT INTO replicationsource (iobjid, " +
                    "sserver, srepository, iguidhigh, iguidlow) " +
                    "VALUES ({0}, '{1}', '{2}', {3}, {4})",
                    target.ObjId,
                    mDataConn.GetStringEscaped(target.Server),
                    mDataConn.GetStringEscaped(target.Repository),
                    high, low);
            }
            else
            {
                query = string.Format("UPDATE replicationsource SET " +
                    "sserver = '{1}', srepository = '{2}', iguidhigh = {3}, iguidlow = {4} " +
                    "WHERE iobjid = {0}",
                    target.ObjId,
                    mDataConn.GetStringEscaped(target.Server),
                    mDataConn.GetStringEscaped(target.Repository),
                    high, low);
            }

            mDataConn.ExecuteNonQuery(conn, query);
        }

        /// <summary>
        /// Inserts a replication log entry and fills in its id, owner id, translated owner and
        /// timestamp on the passed object. It always inserts, even when ObjId is already set, and
        /// the caller's TimeStamp is replaced with the current server time. The timestamp is sent
        /// as a provider-specific parameter, not as text.
        /// </summary>
        public void SaveReplicationLog(RepId repId, ReplicationLog replLogEntry)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                // -1 requests a new id from the repository sequence; any other id is inserted as
                // given.
                if (replLogEntry.ObjId == -1)
                    replLogEntry.ObjId = mDataQuery.GetNextRepositoryObjectId(repId);

                // make sure the owner is valid
                SeidCache repositorySeidCache = mRepositorySeidCache.GetCache(repId);
                // The owner is converted to its numeric seid id through the per-repository seid
                // cache before the owner reference itself is replaced.
                replLogEntry.FIdOwner = repositorySeidCache.GetSeidId(replLogEntry.Owner);
                replLogEntry.Owner = repositorySeidCache.TranslateSeidReference(replLogEntry.Owner);

                // Overwrites whatever timestamp the caller set, so the stored time is always the
                // moment of saving.
                replLogEntry.TimeStamp = SystemDateTime.GetDateTime();

                // The same prefixed name is used both as the placeholder in the SQL text and as
                // the parameter name, so the two must match exactly.
                string dtimestamp = mDataConn.GetParametersNamePrefix() + "dtimestamp";

                // The package flag is written as the character 'T' or 'F'.
                string query = string.Format("INSERT INTO replicationlog (iobjid, " +
                    "dtimestamp, fidowner, fidreplicationsource, spackage) " +
                    "VALUES ({0}, {1}, {2}, {3}, '{4}')",
                    replLogEntry.ObjId, dtimestamp, replLogEntry.FIdOwner,
                    replLogEntry.FidReplicationSource,
                    replLogEntry.bPackage ? 'T' : 'F');

                CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
                try
                {
                    cmd.CommandText = query;

                    // Parameters are cleared before use and again after executing, so the command
                    // goes back to ReleaseCommand empty.
                    cmd.Parameters.Clear();

                    IDbDataParameter param_dtimestamp = cmd.CreateParameter();
                    param_dtimestamp.ParameterName = dtimestamp;
                    // DataParam.AssignTimeStamp sets the value and type according to the provider,
                    // which keeps the date format out of the SQL text.
                    DataParam.AssignTimeStamp(mDataConn.Provider, param_dtimestamp, replLogEntry.TimeStamp);
                    cmd.Parameters.Add(param_dtimestamp);

                    cmd.ExecuteNonQuery();

                    cmd.Parameters.Clear();
                }
                catch (Exception ex)
                {
                    // The failing query text is logged with the error, then the exception is
                    // rethrown; the command and connection are still released by the two finally
                    // blocks.
                    mLog.ErrorFormat("Error in SaveReplicationLog [{0}] with query [{1}]", ex.Message, query);
                    mLog.Debug(ex.StackTrace);
                    throw;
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
        /// Inserts or updates the item row, which holds only the item type.
        /// </summary>
        protected void SaveItem(Item target, CmConnection conn, bool isNew)
        {
            string query = string.Empty;

            if (isNew)
            {
                query = string.Format("INSERT INTO item (iobjid, itype) " +
                    "VALUES ({0}, {1})", target.ObjId, target.Type);
            }
            else
            {
                query = string.Format("UPDATE Item SET itype = {1} " +
                    "WHERE iobjid = {0}", target.ObjId, target.Type);
            }

            mDataConn.ExecuteNonQuery(conn, query);
        }

        /// <summary>
        /// Inserts or updates the link row. The name is escaped before being embedded in quotes.
        /// </summary>
        protected void SaveLink(Link target,
                                CmConnection conn,
                                bool isNew)
        {
            string query = string.Empty;

            if (isNew)
            {
                query = string.Format("INSERT INTO link (iobjid, sname) " +
                    "VALUES ({0}, '{1}')",
                    target.ObjId, mDataConn.GetStringEscaped(target.Name));
            }
            else
            {
                query = string.Format("UPDATE link SET sname = '{1}' " +
                    "WHERE iobjid = {0}",
                    target.ObjId, mDataConn.GetStringEscaped(target.Name));
            }

            mDataConn.ExecuteNonQuery(conn, query);
        }

        /// <summary>
        /// Inserts or updates the link realization row. The insert wraps the numeric ids in quotes;
        /// the update does not.
        /// </summary>
        protected void SaveLinkRealization(LinkRealization target,
                                   CmConnection conn,
                                   bool isNew)
        {
            string query = string.Empty;

            if (isNew)
            {
                query = string.Format("INSERT INTO linkrealization (" +
                    "iobjid, fidlink, fidsourceobject, fiddestinationobject) " +
                    "VALUES ({0}, '{1}', '{2}', '{3}')",
                    target.ObjId, target.FIdLink,
                    target.FIdSourceObject, target.FIdDestinationObject);
            }
            else
            {
                query = string.Format("UPDATE linkrealization SET " +
                    "fidlink = {1}, fidsourceobject = {2}, " +
                    "fiddestinationobject = {3} " +
                    "WHERE iobjid = {0}",
                    target.ObjId, target.FIdLink,
                    target.FIdSourceObject, target.FIdDestinationObject);
            }

            mDataConn.ExecuteNonQuery(conn, query);
        }

        /// <summary>
        /// Inserts or updates the marker row. The update rewrites both the name and the changeset,
        /// so callers pass a fully loaded marker (see RenameMarker and UpdateMarkerChangeset).
        /// </summary>
        protected void SaveMarker(Marker target, CmConnection conn, bool isNew)
        {
            string query = string.Empty;

            if (isNew)
            {
                query = string.Format("INSERT INTO marker (iobjid, sname, fidchangeset) " +
                    "VALUES ({0}, '{1}', {2})",
                    target.ObjId, mDataConn.GetStringEscaped(target.Name),
                    target.FIdChangeset);
            }
            else
            {
                query = string.Format("UPDATE marker SET sname = '{1}', fidchangeset={2} " +
                    "WHERE iobjid = {0}",
                    target.ObjId, mDataConn.GetStringEscaped(target.Name), target.FIdChangeset);
            }

            mDataConn.ExecuteNonQuery(conn, query);
        }

        /// <summary>
        /// Writes the review row with fully parameterized values, after first reconciling the
        /// reviewer entry for the assignee in reviewuser. Both the insert and the update set
        /// slockedreviewers and slockeddevelopers to 'F', so any update clears those locks.
        /// </summary>
        protected void SaveReview(RepId repId, Review target, CmConnection conn, bool isNew)
        {
            // Runs before the review row is written, on the same connection, so the reviewer rows
            // are already stored when the review statement executes.
            SaveReviewAssignee(repId, target.ObjId, target.Assignee, isNew, conn);

            // Each parameter name gets the provider prefix; the same strings are used as
            // placeholders in the SQL and as parameter names below.
            string param_id = mDataConn.GetParametersNamePrefix() + "id";
            string param_title = mDataConn.GetParametersNamePrefix() + "title";
            string param_targetid = mDataConn.GetParametersNamePrefix() + "targetid";
            string param_targettype = mDataConn.GetParametersNamePrefix() + "targettype";
            string param_status = mDataConn.GetParametersNamePrefix() + "status";
            string param_dmodified = mDataConn.GetParametersNamePrefix() + "dmodified";
            string param_lckrev = mDataConn.GetParametersNamePrefix() + "lckrev";
            string param_lckdev = mDataConn.GetParametersNamePrefix() + "lckdev";

            // One Format call picks the insert or update template. Both use the same eight
            // placeholders, with {0} as the id (a column value on insert, the WHERE key on
            // update).
            string query = string.Format(isNew ?
                "INSERT INTO review (iobjid, stitle, fidtarget, itargettype, istatus, " +
                "       dmodified, slockedreviewers, slockeddevelopers) " +
                "VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7})" :
                "UPDATE review " +
                "   SET stitle = {1}, fidtarget={2}, itargettype={3}, istatus={4}, " +
                "       dmodified={5}, slockedreviewers={6}, slockeddevelopers={7} " +
                "WHERE iobjid = {0}",
                param_id, param_title, param_targetid, param_targettype, param_status, param_dmodified,
                param_lckrev, param_lckdev);

            CmCommand command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

            try
            {
                command.Parameters.Clear();
                command.CommandText = query;
                command.AddNewParameter(param_id).Value = target.ObjId;
                command.AddNewParameter(param_title).Value = target.Title;
                command.AddNewParameter(param_targetid).Value = target.FIdTarget;
                command.AddNewParameter(param_targettype).Value = target.TargetType;
                command.AddNewParameter(param_status).Value = target.Status;
                // Both lock flags are always stored as 'F'.
                command.AddNewParameter(param_lckrev).Value = 'F';
                command.AddNewParameter(param_lckdev).Value = 'F';
                // The modified timestamp goes through DataParam.AssignTimeStamp so the provider
                // gets a correctly typed date value.
                IDbDataParameter param_dmodified_parameter = command.AddNewParameter(param_dmodified);
                DataParam.AssignTimeStamp(
                    mDataConn.Provider, param_dmodified_parameter, target.ModifiedTimeStamp);

                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in SaveReview [{0}] with query [{1}]", ex.Message, query);
                mLog.Debug(ex.StackTrace);
                throw;
            }
            finally
            {
                // Clearing in finally means the command is released without parameters even when
                // execution fails.
                command.Parameters.Clear();
                mDataConn.ReleaseCommand(conn, command);
            }
        }

        /// <summary>
        /// Inserts or updates the reviewcomment row. An update changes only the review, revision
        /// and location spec; the type, changeset, parent comment and applied-in changeset set at
        /// insert stay as they were.
        /// </summary>
        protected void SaveReviewComment(ReviewComment target, CmConnection conn, bool isNew)
        {
            string query = string.Empty;

            if (isNew)
            {
                query = string.Format(
                    "INSERT INTO reviewcomment (iobjid, fidreview, fidrevision, slocationspec, " +
                    "fidchangeset, fidparentcomment, itype, fidappliedinchangeset) VALUES " +
                    "({0}, {1}, {2}, '{3}', {4}, {5}, {6}, {7})",
                    target.ObjId, target.FIdReview, target.FIdRevision,
                    mDataConn.GetStringEscaped(target.LocationSpec), target.FIdChangeset,
                    target.FIdParentComment, (byte)target.Type, target.FIdAppliedInChangeset);
            }
            else
            {
                query = string.Format("UPDATE reviewcomment SET fidreview = {1}, fidrevision = {2}," +
                    "     slocationspec = '{3}' WHERE iobjid = {0}",
                    target.ObjId, target.FIdReview, target.FIdRevision,
                    mDataConn.GetStringEscaped(target.LocationSpec));
            }

            mDataConn.ExecuteNonQuery(conn, query);
        }

        /// <summary>
        /// Marks one comment as applied in the given changeset by setting fidappliedinchangeset on
        /// the row with that object id.
        /// </summary>
        protected void SetCodeReviewCommentAppliedInChangeset(
            CmConnection conn, long commentId, long changesetId)
        {
            string query = string.Format("UPDATE reviewcomment " +
                "SET fidappliedinchangeset = {0} WHERE iobjid = {1}",
                changesetId, commentId);

            mDataConn.ExecuteNonQuery(conn, query);
        }

        /// <summary>
        /// Sets fidappliedinchangeset to -1 on every comment that points to oldCsetId.
        /// DeleteChangesetFull calls it with the changeset number, so comments no longer refer to a
        /// deleted changeset.
        /// </summary>
        protected void ResetCodeReviewCommentAppliedInChangeset(
            CmConnection conn, long oldCsetId)
        {
            string query = string.Format("UPDATE reviewcomment SET " +
                "fidappliedinchangeset = -1 WHERE fidappliedinchangeset = {0}", oldCsetId);

            mDataConn.ExecuteNonQuery(conn, query);
        }

        /// <summary>
        /// Inserts or updates the securedpath row. The path and tag are escaped before being quoted
        /// in the statement.
        /// </summary>
        protected void SaveSecuredPath(SecuredPathData target,
                                       CmConnection conn,
                                       bool isNew)
        {
            string query = string.Empty;

            if (isNew)
            {
                query = string.Format("INSERT INTO securedpath " +
                    "(iobjid, spath, stag) VALUES ({0}, '{1}', '{2}')",
                    target.ObjId,
                    mDataConn.GetStringEscaped(target.Path),
                    mDataConn.GetStringEscaped(target.Tag));
            }
            else
            {
                query = string.Format("UPDATE securedpath " +
                    "SET spath = '{1}', stag = '{2}' WHERE iobjid = {0}",
                    target.ObjId,
                    mDataConn.GetStringEscaped(target.Path),
                    mDataConn.GetStringEscaped(target.Tag));
            }

            mDataConn.ExecuteNonQuery(conn, query);
        }

        /// <remarks>
        /// Added to separate the SaveRepObject during the init-repository
        /// command, when the owner does not exist. For the rest of the calls
        /// the owner must exist.
        /// </remarks>
        internal void SaveRepositoryInternalInfo(RepId repId, RepObject newRep, bool bIsNew)
        {
            // Uses its own repository connection and releases it even if the save throws.
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                SaveRepObject(repId, newRep, conn, bIsNew);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Writes the shared "object" row that every repository object has. The comment length
        /// check runs before anything is written. The owner reference is translated through the
        /// repository seid cache, and on insert it is resolved (or created) to a seid id. The
        /// comment and timestamp travel as parameters. After the statement succeeds, the object's
        /// ACL id is recorded in the repository ACL id cache.
        /// </summary>
        void SaveRepObject(
            RepId repId, RepObject target, CmConnection conn, bool isNew)
        {
            // check comment limitation in config
            CommentLengthChecker.CheckCommentLimit(mDataConn.Config, target.Comment);

            string query = string.Empty;
            // Replaces the owner with the cached reference for the same seid, which is what later
            // code and returned infos see.
            target.Owner = mRepositorySeidCache.GetCache(repId).TranslateSeidReference(
                target.Owner);

            string param_comment = mDataConn.GetParametersNamePrefix() + "scomment";
            string param_timestamp = mDataConn.GetParametersNamePrefix() + "dtimestamp";

            long high;
            long low;

            // The GUID is split into two longs for the iguidhigh and iguidlow columns.
            GUIDStorer.GuidToLongs(target.GUID, out high, out low);

            if (isNew)
            {
                SeidStore seidStore = mSeidStore;
                // Only inserts resolve the owner, using Force so a missing seid is created instead
                // of failing. Updates keep the stored fidowner.
                target.FIdOwner = seidStore.GetOrCreateSeid(
                    repId, target.Owner, UserCreationControl.Active.Force);

                query = string.Format("INSERT INTO object (iobjid, scomment, " +
                    "dtimestamp, sname, itype, fidacl, fidowner, " +
                    "iguidhigh, iguidlow, fidreplicationlog) " +
                    "VALUES ({0}, {1}, {2}, '{3}', {4}, {5}, {6}, {7}, {8}, {9})",
                    target.ObjId, param_comment, param_timestamp,
                    mDataConn.GetStringEscaped(target.Name), target.Type,
                    target.FIdAcl, target.FIdOwner,
                    high, low, target.FIdReplicationLog);
            }
            else
            {
                // An update rewrites type, comment, timestamp, name and ACL, but never owner, GUID
                // or replication log id, so those stay as they were when the object was created.
                query = string.Format("UPDATE object SET itype = {0}, " +
                    "scomment = {1}, dtimestamp = {2}, sname = '{3}', " +
                    "fidacl = {4} " +
                    "WHERE iobjid = {5}",
                    target.Type, param_comment, param_timestamp,
                    mDataConn.GetStringEscaped(target.Name), target.FIdAcl, target.ObjId);
            }

            CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
            try
            {
                cmd.CommandText = query;

                cmd.Parameters.Clear();

                IDbDataParameter param_comment_parameter = cmd.CreateParameter();
                param_comment_parameter.ParameterName = param_comment;
                // A null comment is stored as SQL NULL; any other comment goes through the
                // provider's parameter escaping.
                if (target.Comment == null)
                    param_comment_parameter.Value = DBNull.Value;
                else
                    param_comment_parameter.Value = mDataConn.GetParamStringEscaped(target.Comment);

                cmd.Parameters.Add(param_comment_parameter);

                IDbDataParameter param_timestamp_parameter = cmd.CreateParameter();
                param_timestamp_parameter.ParameterName = param_timestamp;
                // The timestamp is assigned through DataParam so each provider receives its own
                // date representation.
                DataParam.AssignTimeStamp(mDataConn.Provider, param_timestamp_parameter, target.TimeStamp);
                cmd.Parameters.Add(param_timestamp_parameter);

                cmd.ExecuteNonQuery();

                cmd.Parameters.Clear();

                // Reached only when the statement succeeded; on an exception the cache keeps its
                // previous ACL id for this object.
                mRepositoryAclIdCache.GetCache(repId).SetAclId(target.ObjId, target.FIdAcl);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error in SaveRepObject [{0}] with query [{1}]", ex.Message, query);
                mLog.DebugFormat(ex.StackTrace);
                throw;
            }
            finally
            {
                mDataConn.ReleaseCommand(conn, cmd);
            }
        }

        /// <summary>
        /// Inserts or updates the revision row. All eight columns are written in both cases. The
        /// hash is placed in quotes without going through GetStringEscaped.
        /// </summary>
        protected void SaveRevision(Revision target,
                                            CmConnection conn,
                                            bool isNew)
        {
            string query = string.Empty;

            if (isNew)
            {
                query = string.Format("INSERT INTO revision " +
                    " (iobjid, isize, fiditem, fidparentrevision, " +
                    " fidbranch, shash, fidchangeset, itype) " +
                    " VALUES ({0}, {1}, {2}, {3}, " +
                    " {4}, '{5}', {6}, {7})",
                    target.ObjId, target.Size, target.FIdItem, target.FIdParentRevision,
                    target.FIdBranch, target.Hash, target.FIdChangeset, target.Type);
            }
            else
            {
                //we update the type too on update (even if it is currently not supported)
                query = string.Format("UPDATE revision SET isize = {1}, " +
                    "fiditem = {2}, fidparentrevision = {3}, fidbranch = {4}, " +
                    "shash = '{5}', fidchangeset = {6}, itype = {7} " +
                    "WHERE iobjid = {0}",
                    target.ObjId, target.Size, target.FIdItem, target.FIdParentRevision,
                    target.FIdBranch, target.Hash, target.FIdChangeset, target.Type);
            }

            mDataConn.ExecuteNonQuery(conn, query);
        }

        /// <summary>
        /// Inserts or updates the changeset row. An update changes only the parent, root revision
        /// and completion flag; the changeset number and branch stay as inserted
        /// (UpdateChangesetsBranch changes the branch).
        /// </summary>
        protected void SaveChangeset(RepId repId, Changeset target,
                                             CmConnection conn,
                                             bool isNew)
        {
            string query = string.Empty;

            if (isNew)
            {
                query = string.Format("INSERT INTO changeset " +
                    "(iobjid, ichangesetid, fidbranch, fidrootrevision, " +
                    "iparentid, scomplete) " +
                    "VALUES ({0}, {1}, {2}, {3}, {4}, '{5}')",
                    target.ObjId, target.IChangesetId, target.FIdBranch, target.FIdRootRevision,
                    target.IParentId, target.bIsComplete ? "T" : "F");
            }
            else
            {
                // Placeholder order differs from the insert: here {3} is the object id used in the
                // WHERE clause.
                query = string.Format("UPDATE changeset SET " +
                    "iparentid ={0}, fidrootrevision ={1}, scomplete = '{2}'" +
                    " WHERE iobjid={3}",
                    target.IParentId, target.FIdRootRevision,
                    target.bIsComplete ? "T" : "F", target.ObjId);
            }

            mDataConn.ExecuteNonQuery(conn, query);
        }

        /// <summary>
        /// Routes a data object to its Save* method by runtime type. The tests run in order and the
        /// first match wins, so a class deriving from an earlier-tested type is saved by that
        /// earlier branch. An object matching none of the tests is silently ignored. Errors are
        /// logged and rethrown.
        /// </summary>
        void DoUpdateObject(RepId repId, CmConnection conn,
                            DataObjectBase obj, bool bIsNew)
        {
            try
            {
                if (obj is CMAttribute)
                    SaveAttribute((CMAttribute)obj, conn, bIsNew);
                else if (obj is AttributeRealization)
                    SaveAttributeRealization((AttributeRealization)obj, conn, bIsNew);
                else if (obj is Branch)
                    SaveBranch(repId, (Branch)obj, conn, bIsNew);
                else if (obj is Item)
                    SaveItem((Item)obj, conn, bIsNew);
                else if (obj is Link)
                    SaveLink((Link)obj, conn, bIsNew);
                else if (obj is LinkRealization)
                    SaveLinkRealization((LinkRealization)obj, conn, bIsNew);
                else if (obj is Marker)
                    SaveMarker((Marker)obj, conn, bIsNew);
                else if (obj is RepObject)
                    SaveRepObject(repId, (RepObject)obj, conn, bIsNew);
                else if (obj is Revision)
                    SaveRevision((Revision)obj, conn, bIsNew);
                else if (obj is Changeset)
                    SaveChangeset(repId, (Changeset)obj, conn, bIsNew);
                else if (obj is MoveRealization)
                    SaveMoveRealization((MoveRealization)obj, conn, bIsNew);
                else if (obj is ReplicationSource)
                    SaveReplicationSource((ReplicationSource)obj, conn, bIsNew);
                else if (obj is Review)
                    SaveReview(repId, (Review)obj, conn, bIsNew);
                else if (obj is ReviewComment)
                    SaveReviewComment((ReviewComment)obj, conn, bIsNew);
                else if (obj is SecuredPathData)
                    SaveSecuredPath((SecuredPathData)obj, conn, bIsNew);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in UpdateObject. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Opens a repository connection for one object save. When the server is not in cloud mode,
        /// saving a Revision first clears the repository's local tree cache, so cached trees do not
        /// show stale revision data.
        /// </summary>
        void UpdateObject(RepId repId, DataObjectBase obj, bool isNew)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                if (!ServerConf.Get().IsCloud1() && obj is Revision)
                    TreeLocalCache.Get(mDataConn.Config, repId).Clear();

                DoUpdateObject(repId, conn, obj, isNew);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Replaces only the comment column of an object row, with both the comment and the id
        /// passed as parameters. The comment length limit is checked before a connection is opened.
        /// The timestamp is left unchanged.
        /// </summary>
        public void UpdateObjectComment(
            RepId repId, long objId, string newComment)
        {
            // check comment limitation in config
            CommentLengthChecker.CheckCommentLimit(mDataConn.Config, newComment);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
                try
                {
                    string param_comment = mDataConn.GetParametersNamePrefix() + "scomment";
                    string param_iobjid = mDataConn.GetParametersNamePrefix() + "iobjid";

                    // The placeholders are the prefixed parameter names, so the values never
                    // appear in the SQL text.
                    cmd.CommandText = string.Format(
                        "UPDATE object SET scomment = {0} WHERE iobjid = {1}",
                        param_comment, param_iobjid);

                    cmd.Parameters.Clear();

                    IDbDataParameter param_comment_parameter = cmd.CreateParameter();
                    param_comment_parameter.ParameterName = param_comment;
                    param_comment_parameter.Value = mDataConn.GetParamStringEscaped(newComment);

                    cmd.Parameters.Add(param_comment_parameter);

                    IDbDataParameter param_iobjid_parameter = cmd.CreateParameter();
                    param_iobjid_parameter.ParameterName = param_iobjid;
                    param_iobjid_parameter.Value = objId;

                    cmd.Parameters.Add(param_iobjid_parameter);

                    cmd.ExecuteNonQuery();

                    cmd.Parameters.Clear();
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
        /// Renames a branch by loading it, changing its name and rewriting the branch row. A branch
        /// that cannot be loaded is ignored silently. The name stored in the object row is not
        /// touched here.
        /// </summary>
        public void RenameBranch(RepId repId, long brId, string newName)
        {
            Branch br = mDataQuery.DoGetObject(repId, ObjectType.Branch, brId) as Branch;

            if (br == null)
                return;

            br.Name = newName;
            UpdateObject(repId, br, false);
        }

        /// <summary>
        /// Moves a branch head to another changeset. Returns false when the branch cannot be
        /// loaded; otherwise it rewrites the whole branch row from the loaded values with the new
        /// head and returns true.
        /// </summary>
        public bool UpdateBranchHead(
            RepId repId, long brId, long changesetId)
        {
            Branch br = mDataQuery.DoGetObject(
                repId, ObjectType.Branch, brId) as Branch;
            if (br == null)
                return false;

            br.IChangesetId = changesetId;
            UpdateObject(repId, br, false);
            return true;
        }

        /// <summary>
        /// Deletes every attribute realization whose source is the given object, from both "object"
        /// and "attributerealizations".
        /// </summary>
        void DeleteAttributeRealizationsForObject(CmConnection conn,
                                                   long objectId)
        {
            // The id is appended as text; the selected column is named iobjid, which is what
            // ReadObjidsFromQuery reads.
            string query = "SELECT iobjid FROM attributerealizations " +
                           "WHERE fidsourceobject =  " + objectId.ToString();

            List<long> objids = ReadObjidsFromQuery(conn, query);

            DeleteObjectsFromTable(conn, objids, "attributerealizations");
        }

        /// <summary>
        /// Deletes every link realization that has the object at either end, then deletes the
        /// revision merges that point to those realizations.
        /// </summary>
        void DeleteLinkRealizationsForObject(CmConnection conn, long objectId)
        {
            string query = string.Format("SELECT iobjid FROM linkrealization lkr "
                    + "WHERE fiddestinationobject = {0} OR fidsourceobject = {0}",
                objectId);

            List<long> objids = ReadObjidsFromQuery(conn, query);

            DeleteObjectsFromTable(conn, objids, "linkrealization");

            // Runs after the realizations are deleted, using the id list read before deletion.
            DeleteRevisionMergesForLinkRealizations(conn, objids);
        }

        /// <summary>
        /// Removes revisionmerge rows whose fidlinkrealization matches one of the ids, one
        /// statement per id.
        /// </summary>
        void DeleteRevisionMergesForLinkRealizations(CmConnection conn,
                                                            List<long> linkRealIds)
        {
            DeleteEntriesByField(conn, linkRealIds, "revisionmerge", "fidlinkrealization");
        }

        /// <summary>
        /// Deletes a review, its comments and its reviewer entries, all on one connection. No
        /// sequence snapshot is taken here. The reviewuser rows are deleted by fidreview only,
        /// without touching the object table.
        /// </summary>
        public void RemoveReview(RepId repId, long reviewId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                // DeleteObjectsFromTable takes an IList, so the single id is wrapped in an array.
                long[] objids = new long[1];
                objids[0] = reviewId;

                // delete the actual review
                DeleteObjectsFromTable(conn, objids, "review");

                // delete the rest from child tables

                string query = "SELECT iobjid FROM reviewcomment " +
                               "WHERE fidreview = " + reviewId.ToString();

                // The comments are found by their fidreview value, so deleting the review row
                // first does not affect this lookup.
                List<long> ids = ReadObjidsFromQuery(conn, query);
                DeleteObjectsFromTable(conn, ids, "reviewcomment");

                // Reuses the one-element array with the review id, matched against
                // reviewuser.fidreview.
                DeleteEntriesByField(conn, objids, "reviewuser", "fidreview");
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Deletes one review comment's object and reviewcomment rows. Other comments whose parent
        /// is this one are not touched.
        /// </summary>
        public void RemoveReviewComment(RepId repId, long reviewCommentId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                long[] objids = new long[1];
                objids[0] = reviewCommentId;

                DeleteObjectsFromTable(conn, objids, "reviewcomment");
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            // The snapshot runs after the connection is released and records the deleted id in its
            // message.
            RepositorySequenceSnapshotStorer.TakeRepositorySequenceSnapshot(
                repId, "Deleted review comment id:" + reviewCommentId.ToString(),
                mDataConn, mSeidStore);
        }

        /// <summary>
        /// Deletes a label together with the link realizations at either end of it and the
        /// attribute values attached to it. A sequence snapshot follows once the connection is
        /// released.
        /// </summary>
        public void DeleteMarkerFull(RepId repId, long mkId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                long[] objids = new long[1];
                objids[0] = mkId;

                DeleteObjectsFromTable(conn, objids, "marker");

                DeleteLinkRealizationsForObject(conn, mkId);

                DeleteAttributeRealizationsForObject(conn, mkId);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            string msg = string.Format("Deleted marker id:{0}", mkId);
            RepositorySequenceSnapshotStorer.TakeRepositorySequenceSnapshot(
                repId, msg, mDataConn, mSeidStore);
        }

        /// <summary>
        /// Moves changesets to another branch. The changesets and their revisions get dstBranchId
        /// as their branch. The destination head becomes srcBranchHead, and the selected
        /// changeset's branch head becomes the selected changeset's parent. Example: moving
        /// changesets 10 and 11 (the selected one is 10, with parent 9) sets branch heads to 11 on
        /// the destination and 9 on the source.
        /// </summary>
        public void MoveChangeset(
            RepId repId,
            ChangesetInfo selectedCset,
            ICollection<long> csetsToMove,
            long srcBranchHead,
            long dstBranchId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                // Copied into a List because UpdateChangesetsBranch slices it with GetRange.
                List<long> csIdList = new List<long>(csetsToMove);
                UpdateChangesetsBranch(conn, csIdList, dstBranchId);

                // UpdateBranchHead opens its own connections through UpdateObject, separate from
                // conn, so the head updates are not part of the same connection as the branch
                // reassignment.
                UpdateBranchHead(repId, dstBranchId, srcBranchHead);

                UpdateBranchHead(repId, selectedCset.BranchId, selectedCset.ParentId);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Deletes an attribute definition and then every value (realization) of it, followed by a
        /// sequence snapshot.
        /// </summary>
        public void DeleteAttributeFull(RepId repId, long attId)
        {
            //This function is for sure not transacted internally.
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                // One-element array for the attribute's own object and attribute rows.
                long[] objids = new long[1];
                objids[0] = attId;

                DeleteObjectsFromTable(conn, objids, "attribute");

                // Realizations are found by fidattribute, so every value of the attribute on any
                // object is removed.
                string query = "SELECT iobjid FROM attributerealizations " +
                               "WHERE fidattribute =  " + attId.ToString();

                List<long> ids = ReadObjidsFromQuery(conn, query);

                DeleteObjectsFromTable(conn, ids, "attributerealizations");
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            string msg = string.Format("Deleted attribute id:{0}", attId);
            RepositorySequenceSnapshotStorer.TakeRepositorySequenceSnapshot(
                repId, msg, mDataConn, mSeidStore);
        }

        /// <summary>
        /// Deletes a link definition together with its realizations and their revision merges,
        /// followed by a sequence snapshot.
        /// </summary>
        public void DeleteLinkFull(RepId repId, long linkId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                // The realizations of the link go with it, as in DeleteAttributeFull.
                List<long> ids = ReadLinkRealizationIds(conn, linkId);

                DeleteObjectsFromTable(conn, ids, "linkrealization");

                DeleteRevisionMergesForLinkRealizations(conn, ids);

                DeleteObjectsFromTable(conn, new long[] { linkId }, "link");
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            RepositorySequenceSnapshotStorer.TakeRepositorySequenceSnapshot(
                repId, "Deleted link id:" + linkId.ToString(), mDataConn, mSeidStore);
        }

        /// <summary>
        /// Returns the object ids of all realizations of one link. The link id is passed as a
        /// parameter. The reader is released in the inner finally and the command in the outer one.
        /// </summary>
        List<long> ReadLinkRealizationIds(CmConnection conn, long linkId)
        {
            CmCommand command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
            try
            {
                string param_linkid = mDataConn.GetParametersNamePrefix() + "linkid";

                command.CommandText =
                    "SELECT iobjid FROM linkrealization WHERE fidlink=" + param_linkid;

                command.Parameters.Clear();
                command.AddNewParameter(param_linkid).Value = linkId;

                CmDataReader reader = mDataConn.ExecuteReader(conn, command);
                try
                {
                    List<long> ids = new List<long>();
                    // Each row contributes its iobjid converted to long; no rows gives an empty
                    // list.
                    while (reader.Read())
                        ids.Add(Convert.ToInt64(reader.Reader["iobjid"]));

                    return ids;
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

        /// <summary>
        /// Deletes a branch's attribute values, the link realizations at either end of it and its
        /// own rows, then takes a snapshot. Changesets on the branch are not touched here.
        /// </summary>
        public void DeleteBranchFull(RepId repId, long brId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                DeleteAttributeRealizationsForObject(conn, brId);

                DeleteLinkRealizationsForObject(conn, brId);

                DeleteObjectsFromTable(conn, new long[] { brId }, "branch");
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            RepositorySequenceSnapshotStorer.TakeRepositorySequenceSnapshot(
                repId, "Deleted branch id:" + brId.ToString(), mDataConn, mSeidStore);
        }

        /// <summary>
        /// Deletes a changeset and everything hanging from it: its revisions and their data, its
        /// attribute values, certain interval cherry-pick link realizations, links at either end,
        /// and its own rows. Review comments marked as applied in it are reset, and the local tree
        /// cache is cleaned. After the connection is released, the branch head is recomputed if it
        /// pointed to this changeset, and a snapshot is taken.
        /// </summary>
        public void DeleteChangesetFull(RepId repId, ChangesetInfo cset)
        {
            // The branch info is read before anything is deleted, so the head check after the
            // deletion still sees the original head. A negative BranchId skips it.
            BranchInfo branchInfo = (cset.BranchId < 0) ? null : mDataQuery.GetBranchInfo(repId, cset.BranchId);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                // Revisions are matched by the changeset number (ChangesetId), whereas the queries
                // below use the changeset's object id (cset.Id).
                DeleteChangesetRevisionsFull(conn, cset.ChangesetId);

                string query = string.Format("SELECT iobjid FROM attributerealizations "
                    + "WHERE fidsourceobject = {0}", cset.Id);

                List<long> ids = ReadObjidsFromQuery(conn, query);

                DeleteObjectsFromTable(conn, ids, "attributerealizations");

                // Deleting linkrealizations
                // It is needed to delete also the ones which were added as a result of a cherrypick
                // that merged all the changesets between two (linkrealization.fidsourceobject is the
                // cset source to search for)

                query = string.Format(
                        "SELECT lr.fidsourceobject as iobjid" +
                        "    FROM linkrealization lr, link l" +
                        "   WHERE lr.fidlink = l.iobjid" +
                        "     AND lr.fiddestinationobject = {0}" +
                        "     AND (l.sname = '{1}' OR l.sname = '{2}')",
                    cset.Id,
                    "intervalcherrypick",
                    "intervalcherrypicksubtractive");

                ids = ReadObjidsFromQuery(conn, query);

                // Walks backwards so RemoveAt does not shift the entries still to be visited.
                // Example: for ids [5, 7, 9] where id 7 is the source of 3 realizations, index 1
                // is removed and the list becomes [5, 9].
                for (int i = ids.Count - 1; i >= 0; i--)
                {
                    query = string.Format(
                        "SELECT count(*) FROM linkrealization " +
                        "WHERE fidsourceobject = {0}", ids[i]);

                    // A null result leaves the id in the list; only a count greater than one
                    // removes it.
                    object objCount = ObjectManager.CheckNull(
                        mDataConn.ExecuteScalar(conn, query));

                    if (objCount != null)
                    {
                        //we do not remove it if we would remove all linkrealizations
                        //for a given csetId
                        if (Convert.ToInt64(objCount) > 1)
                            ids.RemoveAt(i);
                    }
                }

                // The ids still in the list are passed to the object/linkrealization delete and to
                // the revision-merge cleanup.
                DeleteObjectsFromTable(conn, ids, "linkrealization");

                DeleteRevisionMergesForLinkRealizations(conn, ids);

                // Then removes every link realization that has the changeset object itself at
                // either end.
                DeleteLinkRealizationsForObject(conn, cset.Id);

                // The list is reused to hold only the changeset's object id for its own rows.
                ids.Clear();
                ids.Add(cset.Id);

                DeleteObjectsFromTable(conn, ids, "changeset");

                // Uses the changeset number, matching how SetCodeReviewCommentAppliedInChangeset
                // stores it in fidappliedinchangeset.
                ResetCodeReviewCommentAppliedInChangeset(
                    conn, cset.ChangesetId);

                // The cloud mode skips the local tree cache, as in the other cache updates in this
                // class.
                if (!ServerConf.Get().IsCloud1())
                    TreeLocalCache.Get(
                        mDataConn.Config,
                        repId).CleanChangesetInfo(cset);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            // Only when the deleted changeset was the branch head. NewBranchHead.Get picks the new
            // head from the deleted changeset's parent and the branch's changesets that have no
            // children, and UpdateBranchHead stores it.
            if (branchInfo != null && branchInfo.Changeset == cset.ChangesetId)
            {
                long newHead = NewBranchHead.Get(
                    cset.ParentId,
                    mDataQuery.GetChangesetsWithoutChildrenOnBranch(repId, branchInfo.Id));

                UpdateBranchHead(repId, branchInfo.Id, newHead);
            }

            // The snapshot message records the object id, number, GUID and comment of the deleted
            // changeset.
            string msg = string.Format(
                "Deleted changeset objId:{0} csetId:{1} guid:{2} scomment:'{3}'",
                cset.Id, cset.ChangesetId, cset.GUID, cset.Comment);
            RepositorySequenceSnapshotStorer.TakeRepositorySequenceSnapshot(
                repId, msg, mDataConn, mSeidStore);
        }

        /// <summary>
        /// Deletes every revision of a changeset number and, for each revision, its attribute
        /// values, its revisiondata rows and the move realizations that use it as source or
        /// destination directory revision. The dependent rows go first and the revisions last. Each
        /// step is one query plus one delete per found id.
        /// </summary>
        protected virtual void DeleteChangesetRevisionsFull(CmConnection conn, long csId)
        {
            string query = "SELECT iobjid FROM revision " +
                           "WHERE fidchangeset = " + csId.ToString();

            List<long> ids = ReadObjidsFromQuery(conn, query);

            foreach (long revId in ids)
            {
                query = string.Format("SELECT iobjid FROM attributerealizations " +
                                      "WHERE fidsourceobject = {0}",
                                      revId);

                List<long> intermIds = ReadObjidsFromQuery(conn, query);

                DeleteObjectsFromTable(conn, intermIds, "attributerealizations");

                query = string.Format("SELECT iobjid FROM revisiondata " +
                                      "WHERE fidobject = {0}",
                                      revId);

                intermIds = ReadObjidsFromQuery(conn, query);

                DeleteObjectsFromTable(conn, intermIds, "revisiondata");

                query = string.Format("SELECT iobjid FROM moverealization " +
                    "WHERE fidsourcedirrev = {0} OR fiddestinationdirrev = {0}",
                                      revId);

                intermIds = ReadObjidsFromQuery(conn, query);

                DeleteObjectsFromTable(conn, intermIds, "moverealization");
            }

            // The revision ids read at the start are deleted from both "object" and "revision".
            DeleteObjectsFromTable(conn, ids, "revision");
        }

        /// <summary>
        /// Runs a query and returns its iobjid column as longs. Queries must expose a column named
        /// iobjid, which is why some callers alias another column to that name. An empty result
        /// yields an empty list, and the reader is released even if reading fails.
        /// </summary>
        List<long> ReadObjidsFromQuery(CmConnection conn, string query)
        {
            CmDataReader reader = mDataConn.ExecuteReader(conn, query);
            List<long> objIds = new List<long>();

            try
            {
                while (reader.Reader.Read())
                    objIds.Add(Convert.ToInt64(reader.Reader["iobjid"]));
            }
            finally
            {
                mDataConn.ReleaseReader(reader);
            }

            return objIds;
        }

        /// <summary>
        /// Deletes each id from "object" and then from the given table. An empty list issues no
        /// statements.
        /// </summary>
        protected void DeleteObjectsFromTable(CmConnection conn,
                                                     IList<long> objids,
                                                     string table)
        {
            DeleteEntriesByField(conn, objids, "object", "iobjid");
            DeleteEntriesByField(conn, objids, table, "iobjid");
        }

        /// <summary>
        /// Deletes rows whose idField equals each id, one statement per id. A single prepared
        /// command and parameter are reused, with the table and field names concatenated into the
        /// text and the id passed as a parameter. Each executed delete is logged to the Delete log.
        /// A repeated id simply deletes nothing the second time.
        /// </summary>
        protected void DeleteEntriesByField(CmConnection conn,
                                                     IList<long> ids,
                                                     string table,
                                                     string idField)
        {
            CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
            try
            {
                IDbDataParameter param = cmd.CreateParameter();
                param.ParameterName = mDataConn.GetParametersNamePrefix() + "id";

                cmd.Parameters.Clear();
                cmd.Parameters.Add(param);

                // The parameter placeholder is the prefixed name set above, so the same object
                // serves every iteration with only its Value changing.
                cmd.CommandText = "DELETE FROM " + table + " WHERE " +
                                  idField + "=" + param.ParameterName;

                foreach(long id in ids)
                {
                    param.Value = id;
                    cmd.ExecuteNonQuery();
                    mLogDelete.InfoFormat(
                        "DeleteObjectFromTable -> {0} (id={1})", cmd.CommandText, id);
                }
            }
            finally
            {
                cmd.Parameters.Clear();
                mDataConn.ReleaseCommand(conn, cmd);
            }
        }

        /// <summary>
        /// Deletes an item with everything that depends on it, in this order: link realizations
        /// touching any of its revisions, attribute values on its revisions and on the item,
        /// revision data, move realizations of the item and of its directory revisions, its
        /// revisions, and finally its own object and item rows. A sequence snapshot follows.
        /// </summary>
        public void DeleteItemFull(RepId repId, long itemId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                // DISTINCT keeps a realization that links two revisions of the same item from
                // being listed twice.
                string query = "SELECT DISTINCT lr.iobjid " +
                    "FROM linkrealization lr, revision r " +
                    "WHERE r.fiditem = " + itemId.ToString() + " "
                    + "AND (lr.fidsourceobject = r.iobjid OR lr.fiddestinationobject = r.iobjid)";

                List<long> ids = ReadObjidsFromQuery(conn, query);

                DeleteObjectsFromTable(conn, ids, "linkrealization");

                // Attribute values on any revision of the item, found by joining to revision on
                // fiditem.
                query = string.Format(
                    "SELECT attre.iobjid FROM attributerealizations attre, revision r " +
                    "WHERE fidsourceobject = r.iobjid AND r.fiditem ={0}", itemId);

                ids = ReadObjidsFromQuery(conn, query);

                DeleteObjectsFromTable(conn, ids, "attributerealizations");

                // Then the attribute values attached directly to the item object.
                query = string.Format("SELECT iobjid FROM attributerealizations " +
                                      "WHERE fidsourceobject = {0}",
                                      itemId);

                ids = ReadObjidsFromQuery(conn, query);

                DeleteObjectsFromTable(conn, ids, "attributerealizations");

                // Virtual, so a derived store can delete the item's revision data in its own way.
                DeleteItemDataEntries(conn, itemId);

                query = string.Format("SELECT iobjid FROM moverealization " +
                                      "WHERE fiditem = {0}",
                                      itemId);

                ids = ReadObjidsFromQuery(conn, query);

                DeleteObjectsFromTable(conn, ids, "moverealization");

                // Only directory revisions can be a move's source or destination directory, so the
                // join is limited to revisions of type enDirectory.
                query = string.Format(
                    "SELECT mvr.iobjid" +
                    "   FROM moverealization mvr," +
                    "        revision r" +
                    "  WHERE r.itype = {1}" +
                    "    AND r.fiditem = {0}" +
                    "    AND (mvr.fidsourcedirrev = r.iobjid OR mvr.fiddestinationdirrev = r.iobjid)",
                    itemId, (int)EnumRevisionType.enDirectory);

                ids = ReadObjidsFromQuery(conn, query);

                DeleteObjectsFromTable(conn, ids, "moverealization");

                query = "SELECT r.iobjid FROM revision r " +
                        "WHERE r.fiditem = " + itemId.ToString();

                ids = ReadObjidsFromQuery(conn, query);

                DeleteObjectsFromTable(conn, ids, "revision");

                // The item's own rows are deleted with plain statements; only the object-row
                // delete is logged.
                query = "DELETE FROM object WHERE iobjid = " + itemId.ToString();

                mDataConn.ExecuteNonQuery(conn, query);

                mLogDelete.InfoFormat("DeleteItemFull -> {0}", query);

                query = "DELETE FROM item WHERE iobjid = " + itemId.ToString();

                mDataConn.ExecuteNonQuery(conn, query);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            string msg = string.Format("Deleted item id:{0}", itemId);
            RepositorySequenceSnapshotStorer.TakeRepositorySequenceSnapshot(
                repId, msg, mDataConn, mSeidStore);
        }

        /// <summary>
        /// Deletes every revisiondata row belonging to any revision of the item, found by joining
        /// revisiondata.fidobject to revision.iobjid.
        /// </summary>
        protected virtual void DeleteItemDataEntries(CmConnection conn, long itemId)
        {
            string query = "SELECT rd.iobjid FROM revisiondata rd, revision r " +
                           "WHERE rd.fidobject = r.iobjid AND r.fiditem = " + itemId.ToString();

            List<long> ids = ReadObjidsFromQuery(conn, query);

            DeleteObjectsFromTable(conn, ids, "revisiondata");
        }

        /// <summary>
        /// Sets the revision type of every revision of an item in one statement, then updates the
        /// same revisions in the local tree cache on the same connection.
        /// </summary>
        public void UpdateRevisionTypeItem(RepId repId, long itemId, short revType)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                string query = string.Format(
                    "UPDATE revision SET itype = {0} WHERE fiditem = {1}",
                    revType, itemId);

                mDataConn.ExecuteNonQuery(conn, query);

                UpdateRevisionInfoCache(conn, repId, itemId, revType);
            }
            finally { mDataConn.ReleaseConnection(conn); }
        }

        /// <summary>
        /// Mirrors a type change into the local tree cache for each revision of the item; skipped
        /// in cloud mode. The revision ids are read after the update, which does not change them.
        /// </summary>
        void UpdateRevisionInfoCache(
            CmConnection conn, RepId repId, long itemId, short revType)
        {
            if (ServerConf.Get().IsCloud1())
                return;

            string query = "SELECT iobjid FROM revision " +
                           "WHERE fiditem = " + itemId.ToString();

            CmDataReader reader = mDataConn.ExecuteReader(conn, query);

            try
            {
                TreeLocalCache cache = TreeLocalCache.Get(mDataConn.Config, repId);

                while (reader.Reader.Read())
                {
                    long iobjid = Convert.ToInt64(reader.Reader["iobjid"]);
                    cache.UpdateRevisionType(iobjid, (EnumRevisionType)revType);
                }
            }
            finally
            {
                mDataConn.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// Replaces a directory revision's serialized child list. The children are encoded by
        /// ChildrenBlobber, optionally compressed, and written into the segment-0 directory-entry
        /// row of revisiondata. If that row does not exist, the update matches no rows and nothing
        /// is stored. The local tree cache is cleared after a successful write.
        /// </summary>
        public virtual void UpdateChildItemsForRevId(RepId repId,
                                                    long revId,
                                                    List<ChildItem> childItems)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

            int bSize;
            bool isCompressed;

            ChildrenBlobber blobber = new ChildrenBlobber();
            byte[] bytes = blobber.GetData(childItems, out bSize, out isCompressed);

            // The compression flag from GetData is stored in icompression so readers know whether
            // to decompress with zlib.
            short compressionMode = isCompressed ?
                (short) EnumCompressionType.ZLib :
                (short) EnumCompressionType.None;

            try
            {
                string param_bdata = mDataConn.GetParametersNamePrefix() + "bdata";

                // CreateBinaryParam builds the same prefixed name as param_bdata, so the
                // placeholder and the parameter match.
                IDbDataParameter paramData = CreateBinaryParam(cmd, "bdata");

                cmd.Parameters.Clear();
                cmd.Parameters.Add(paramData);

                cmd.CommandText = string.Format(
                     "UPDATE revisiondata SET bdata = {0}, icompression = {1} " +
                     "WHERE fidobject = {2} and isegment = 0 and itype = {3}",
                     param_bdata, compressionMode, revId, (int)RevisionDataType.DATA_TYPE_DIR_ENTRY);

                // The length reported by GetData is passed along with the buffer, so only that
                // many bytes are assigned to the parameter.
                DataParam.AssignBinaryParam(paramData, bytes, bSize);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in UpdateChildItemsForRevId [{0}] with query [{1}]",
                                 ex.Message, cmd.CommandText);
                mLog.Debug(ex.StackTrace);
                throw;
            }
            finally
            {
                mDataConn.ReleaseCommand(conn, cmd);
                mDataConn.ReleaseConnection(conn);
            }

            // Reached only after a successful write, because any exception is rethrown above.
            TreeLocalCache.Get(mDataConn.Config, repId).Clear();
        }

        /// <summary>
        /// Deletes the segment-0 directory-entry data row of a directory revision and clears the
        /// local tree cache.
        /// </summary>
        public virtual void RemoveDirectoryChildrenData(RepId repId, long dirRevId)
        {
            string cmdText = string.Format(
                "DELETE FROM revisiondata " +
                "WHERE fidobject = {0} and isegment = 0 and itype = {1}",
                dirRevId, (int)RevisionDataType.DATA_TYPE_DIR_ENTRY);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                mDataConn.ExecuteNonQuery(conn, cmdText);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            TreeLocalCache.Get(mDataConn.Config, repId).Clear();
        }

        /// <summary>
        /// Saves a move realization on its own connection. An ObjId of -1 marks it new: an id is
        /// allocated and written back into the passed object before the insert. Any other id
        /// performs an update.
        /// </summary>
        public void SaveMoveRealization(RepId repId, MoveRealization move)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                bool bIsNew = move.ObjId == -1;
                if (bIsNew)
                    move.ObjId = mDataQuery.GetNextRepositoryObjectId(repId);

                SaveMoveRealization(move, conn, bIsNew);
            }
            finally { mDataConn.ReleaseConnection(conn); }
        }

        /// <summary>
        /// Saves a trigger in the repositories database, not a single repository. An Id of -1 gets
        /// a new id from the repositories-wide sequence, written back into the trigger. The same
        /// trigger instance is returned.
        /// </summary>
        public TriggerInfo SaveRepositoriesTrigger(TriggerInfo trigger,
                                                   long aclId)
        {
            bool bIsNew = trigger.Id == -1;
            if (bIsNew)
                trigger.Id = mRepositoryQuery.GetNextRepositoriesObjectId();

            CmConnection conn = mDataConn.GetRepositoriesConnection();
            try
            {
                SaveTrigger(conn, trigger, aclId, bIsNew, mRepositoriesSeidCache);
                return trigger;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Writes a triggeraction row with escaped name, path and filter. On insert the owner is
        /// resolved or created in the repositories seid store and stored with the ACL id. On update
        /// the owner and ACL stay as they were. When caches are enabled, updates remove the old
        /// cached trigger and every save adds the current one to TriggerCache.
        /// </summary>
        void SaveTrigger(CmConnection conn,
                         TriggerInfo trigger,
                         long aclId,
                         bool bIsNew,
                         SeidCache repositoriesSeidCache)
        {
            string query = string.Empty;
            string name = mDataConn.GetStringEscaped(trigger.Name);
            string path = mDataConn.GetStringEscaped(trigger.Path);
            string filter = mDataConn.GetStringEscaped(trigger.Filter);
            // Type and event type are narrowed to 16-bit values for the itype and isubtype
            // columns.
            Int16 type = (Int16)trigger.Type;
            Int16 subType = (Int16)trigger.EventType;

            if (bIsNew)
            {
                long ownerId = mSeidStore.GetOrCreateRepositoriesSeid(
                    trigger.Owner, repositoriesSeidCache, UserCreationControl.Active.Force);

                // The owner reference is replaced with the cached one after its id has been
                // obtained.
                trigger.Owner = repositoriesSeidCache.TranslateSeidReference(trigger.Owner);

                query = string.Format("INSERT INTO triggeraction (iobjid, iposition, " +
                    "sname, itype, isubtype, spath, sfilter, fidowner, fidacl) " +
                    "VALUES ({0}, {1}, '{2}', {3}, {4}, '{5}', '{6}', {7}, {8} )",
                    trigger.Id, trigger.Position, name, type, subType, path, filter, ownerId,
                    aclId);
            }
            else
            {
                query = string.Format("UPDATE triggeraction SET iposition = {1}, " +
                    "sname = '{2}', itype = {3}, isubtype = {4}, spath = '{5}', " +
                    "    sfilter = '{6}'" +
                    "WHERE iobjid = {0}",
                    trigger.Id, trigger.Position, name, type, subType,
                    path, filter);

                // Removing first keeps a second copy of an updated trigger out of the cache when
                // it is re-added below.
                if (!ServerConf.Get().AreCachesDisabled())
                    TriggerCache.Get().RemoveTrigger(trigger);
            }

            if (!ServerConf.Get().AreCachesDisabled())
                TriggerCache.Get().AddTrigger(trigger);

            // The cache is already updated at this point; the statement runs last.
            mDataConn.ExecuteNonQuery(conn, query);
        }

        /// <summary>
        /// Deletes a trigger row by id, then drops it from TriggerCache when caches are enabled.
        /// </summary>
        public void DeleteRepositoriesTrigger(TriggerInfo trigger)
        {
            CmConnection conn = mDataConn.GetRepositoriesConnection();
            try
            {
                string query = string.Format(
                    "DELETE FROM triggeraction WHERE iobjid = {0}", trigger.Id);

                mDataConn.ExecuteNonQuery(conn, query);

                if (!ServerConf.Get().AreCachesDisabled())
                    TriggerCache.Get().RemoveTrigger(trigger);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Delegates the bulk write of revision merges to BlockStorer.
        /// </summary>
        public virtual void SaveRevisionMerges(RepId repId, IList<RevisionMergeData> revisionmerges)
        {
            mBlockStorer.SaveRevisionMerges(repId, revisionmerges);
        }

        /// <summary>
        /// Delegates to BlockStorer, passing the repository seid cache it needs to resolve owners
        /// of the referenced objects.
        /// </summary>
        public void FixReferences(RepId repId,
                                  List<RepObjectInfo> references,
                                  ObjectType type,
                                  long replicationLogId,
                                  IOperationProgress progress)
        {
            mBlockStorer.FixReferences(repId,
                                       references,
                                       type,
                                       replicationLogId,
                                       mRepositorySeidCache,
                                       progress);
        }

        /// <summary>
        /// Changes an attribute value and its timestamp with two separate saves, each on its own
        /// connection. First the realization row gets the new value, then the object row is
        /// reloaded and rewritten with the new timestamp and its other columns unchanged.
        /// </summary>
        public void UpdateAttributeRealization(
            RepId repId,
            long attributeRealId,
            string newValue,
            DateTime utcTimestamp)
        {
            AttributeRealization attrReal = mDataQuery.DoGetObject(
                repId, ObjectType.AttributeRealization, attributeRealId) as AttributeRealization;

            attrReal.Value = newValue;
            UpdateObject(repId, attrReal, false);

            RepObject repObject = mDataQuery.GetRepObject(repId, attributeRealId);
            repObject.TimeStamp = utcTimestamp;
            UpdateObject(repId, repObject, false);
        }

        /// <summary>
        /// Points a label at another changeset by loading the marker and rewriting its row with the
        /// new changeset id.
        /// </summary>
        public void UpdateMarkerChangeset(
            RepId repId,
            long markerId,
            long changesetId)
        {
            Marker selected = mDataQuery.DoGetObject(
                repId, ObjectType.Marker, markerId) as Marker;

            selected.FIdChangeset = changesetId;
            UpdateObject(repId, selected, false);
        }

        /// <summary>
        /// Marks a changeset complete and sets its root revision. The changeset is loaded and then
        /// rewritten through SaveChangeset's update, which touches only the parent, root and
        /// completion columns.
        /// </summary>
        public void UpdateChangesetAsComplete(
            RepId repId,
            long csetObjId,
            long rootRevId)
        {
            Changeset changesetToUpdate =
                mDataQuery.DoGetObject(repId, ObjectType.ChangeSet, csetObjId) as Changeset;

            changesetToUpdate.bIsComplete = true;
            changesetToUpdate.FIdRootRevision = rootRevId;

            UpdateObject(repId, changesetToUpdate, false);
        }

        /// <summary>
        /// Rewrites a review from the arguments without loading it first, so every review column is
        /// replaced. The update also resets both lock flags to 'F' and reconciles the assignee in
        /// reviewuser.
        /// </summary>
        public void UpdateReview(
            RepId repId,
            long id,
            string title,
            long targetId,
            int status,
            SEID assignee,
            int targetType,
            System.DateTime modified)
        {
            Review updatedReview = new Review();
            updatedReview.ObjId = id;
            updatedReview.Title = title;
            updatedReview.FIdTarget = targetId;
            updatedReview.Status = status;
            updatedReview.Assignee = assignee;
            updatedReview.TargetType = targetType;
            updatedReview.ModifiedTimeStamp = modified;

            UpdateObject(repId, updatedReview, false);
        }

        /// <summary>
        /// Updates a review comment in two saves: first the review, revision and location in
        /// reviewcomment, then the object row with the new timestamp and comment text. The comment
        /// length limit applies to the second save.
        /// </summary>
        public void UpdateReviewComment(
            RepId repId,
            long id,
            long reviewId,
            long revisionId,
            string locationSpec,
            string comment,
            System.DateTime timestamp)
        {
            ReviewComment updatedComment = new ReviewComment();
            updatedComment.ObjId = id;
            updatedComment.FIdReview = reviewId;
            updatedComment.FIdRevision = revisionId;
            updatedComment.LocationSpec = locationSpec;

            UpdateObject(repId, updatedComment, false);

            RepObject replicationRep = mDataQuery.GetRepObject(repId, updatedComment.ObjId);
            replicationRep.TimeStamp = timestamp;
            replicationRep.Comment = comment;

            UpdateObject(repId, replicationRep, false);
        }

        /// <summary>
        /// Opens a repository connection for the connection-based overload and releases it
        /// afterwards.
        /// </summary>
        public void SetCodeReviewCommentAppliedInChangeset(
            RepId repId, long commentId, long changesetId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                SetCodeReviewCommentAppliedInChangeset(conn, commentId, changesetId);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Renames an attribute by rewriting its attribute row; the name in the object row is not
        /// changed.
        /// </summary>
        public void RenameAttribute(RepId repId, long attributeId, string newName)
        {
            CMAttribute attribute = mDataQuery.DoGetObject(
                repId, ObjectType.Attribute, attributeId) as CMAttribute;

            attribute.Name = newName;

            UpdateObject(repId, attribute, false);
        }

        /// <summary>
        /// Renames a link by rewriting its link row only.
        /// </summary>
        public void RenameLink(RepId repId, long linkId, string newName)
        {
            Link link = mDataQuery.DoGetObject(repId, ObjectType.Link, linkId) as Link;

            link.Name = newName;

            UpdateObject(repId, link, false);
        }

        /// <summary>
        /// Renames a label by rewriting its marker row, which also rewrites the unchanged changeset
        /// id.
        /// </summary>
        public void RenameMarker(RepId repId, long markerId, string newName)
        {
            Marker marker = mDataQuery.DoGetObject(
                repId, ObjectType.Marker, markerId) as Marker;

            marker.Name = newName;

            UpdateObject(repId, marker, false);
        }

        /// <summary>
        /// Deletes one attribute value's object and realization rows, then takes a sequence
        /// snapshot.
        /// </summary>
        public void RemoveAttributeRealization(RepId repId, long id)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                DeleteObjectsFromTable(conn, new long[] { id }, "attributerealizations");
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            RepositorySequenceSnapshotStorer.TakeRepositorySequenceSnapshot(
                repId, "Deleted attributerealization id:" + id.ToString(),
                mDataConn, mSeidStore);
        }

        /// <summary>
        /// Deletes one link realization and the revision merges that reference it, then takes a
        /// sequence snapshot.
        /// </summary>
        public void RemoveLinkRealization(RepId repId, long id)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                DeleteObjectsFromTable(conn, new long[] { id }, "linkrealization");

                DeleteRevisionMergesForLinkRealizations(conn, new List<long> { id });
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            RepositorySequenceSnapshotStorer.TakeRepositorySequenceSnapshot(
                repId, "Deleted linkrealization id:" + id.ToString(), mDataConn, mSeidStore);
        }

        /// <summary>
        /// Delegates the bulk save of references to BlockStorer.
        /// </summary>
        public virtual void SaveReferences(RepId repId,
                                           List<DataObjectBase> references,
                                           IOperationProgress progress)
        {
            mBlockStorer.SaveReferences(repId, references, progress);
        }

        /// <summary>
        /// Delegates fixing of parent revision references to BlockStorer.
        /// </summary>
        public void FixParentRevReferences(
            RepId repId,
            List<long> references,
            IOperationProgress progress)
        {
            mBlockStorer.FixParentRevReferences(
                repId, references, progress);
        }

        /// <summary>
        /// Delegates the bulk save of directory child entries to BlockStorer.
        /// </summary>
        public void SaveChildItems(
            RepId repId,
            List<ChildItem> childitems,
            IOperationProgress progress)
        {
            mBlockStorer.SaveChildItems(repId, childitems, progress);
        }

        /// <summary>
        /// Bulk-saves revisions. Object rows are written only for revisions whose Id is not among
        /// the reference revisions, but BlockStorer receives the full list. Example: revisions 1, 2
        /// and 3 with reference revision 2 write object rows for 1 and 3, and pass all three to
        /// SaveRevisionInfos.
        /// </summary>
        public virtual void SaveRevisions(
            RepId repId,
            List<RevisionInfo> revisions,
            List<RepObjectInfo> referenceRevisions,
            long replicationLogId,
            IOperationProgress progress)
        {
            List<RevisionInfo> newRevisions =
                FilterReferenceObjects(revisions, referenceRevisions);

            SaveRepObjectsFromObjectInfos(
                repId,
                newRevisions,
                ObjectType.Revision,
                replicationLogId,
                progress);

            mBlockStorer.SaveRevisionInfos(repId, revisions, progress);
        }

        /// <summary>
        /// Bulk-saves items. Every item gets an object row, without reference filtering, and the
        /// time taken for those rows is logged with the item count before BlockStorer writes the
        /// item rows.
        /// </summary>
        public virtual void SaveItems(
            RepId repId,
            IList items,
            long replicationLogId,
            IOperationProgress progress)
        {
            int repObjTick = Environment.TickCount;

            SaveRepObjectsFromObjectInfos(
                repId,
                items,
                ObjectType.Item,
                replicationLogId,
                progress);

            // IList derives from ICollection, so the cast for Count always succeeds.
            mLog.DebugFormat("SaveRepObjectInfos: [{0}] in {1}ms",
                ((ICollection)items).Count,
                Environment.TickCount - repObjTick);

            mBlockStorer.SaveItems(repId, items, progress);
        }

        /// <summary>
        /// Bulk-saves changesets the same way SaveRevisions handles revisions. An empty list
        /// returns before any work, and object rows are skipped for changesets present in
        /// referenceChangesets.
        /// </summary>
        public virtual void SaveChangesets(RepId repId,
                                           List<ChangesetInfo> changesets,
                                           List<RepObjectInfo> referenceChangesets,
                                           long replicationLogId,
                                           IOperationProgress progress)
        {
            if (changesets.Count == 0) return;

            List<ChangesetInfo> newChangesets =
                FilterReferenceObjects(changesets, referenceChangesets);

            SaveRepObjectsFromObjectInfos(
                repId,
                newChangesets,
                ObjectType.ChangeSet,
                replicationLogId,
                progress);

            mBlockStorer.SaveChangesets(repId, changesets, progress);
        }

        /// <summary>
        /// Bulk-saves branches: object rows for every branch, then branch rows through BlockStorer.
        /// An empty list does nothing.
        /// </summary>
        public virtual void SaveBranches(
            RepId repId,
            List<BranchInfo> branches,
            long replicationLogId,
            IOperationProgress progress)
        {
            if (branches.Count == 0) return;

            SaveRepObjectsFromObjectInfos(
                repId,
                branches,
                ObjectType.Branch,
                replicationLogId,
                progress);

            mBlockStorer.SaveBranches(repId, branches, progress);
        }

        /// <summary>
        /// Stores a changeset's tree in the local tree cache and indexes its root revision by
        /// changeset id. Nothing happens in cloud mode, for a null tree or root revision info, or
        /// when no cache is available. SaveRootTree returns the tree to index, which replaces the
        /// local variable before its RevInfo.Id is used.
        /// </summary>
        public void CacheChangesetTree(RepId repId, long csetId, Codice.CM.Common.Tree.TreeNode tree)
        {
            if (ServerConf.Get().IsCloud1())
                return;

            if (tree == null || tree.RevInfo == null)
                return;

            TreeLocalCache cache = TreeLocalCache.Get(mDataConn.Config, repId);
            if (cache == null)
                return;

            tree = cache.SaveRootTree(tree);
            cache.SaveIndexRevisionForChangeset(csetId, tree.RevInfo.Id);
        }

        /// <summary>
        /// Reassigns changesets (by number) and their revisions to another branch, in slices no
        /// larger than the configured IN-clause limit. Example: 2,500 ids with a limit of 1,000
        /// give slices of 1,000, 1,000 and 500, each running one changeset update and one revision
        /// update.
        /// </summary>
        void UpdateChangesetsBranch(CmConnection conn, List<long> csetIds, long brId)
        {
            if (csetIds.Count == 0)
                return;

            int maxInClauseOccurrences = mDataConn.Config.ConfigParams.GetInClauseLimit();

            int finished = 0;
            while (finished < csetIds.Count)
            {
                int sliceLength = maxInClauseOccurrences;
                // if (finished + sliceLength) bigger than number of
                // elements in csetIds, take subList from finished to the end
                if (finished + sliceLength > csetIds.Count)
                    sliceLength = csetIds.Count - finished;

                string inSliceClause = InClauseBuilder.GetInClause(
                    csetIds.GetRange(finished, sliceLength));

                // The first Format inserts the id list and turns {{0}} into {0}, which
                // ExecuteUpdateChangesetsQuery then fills with the branch parameter name.
                ExecuteUpdateChangesetsQuery(
                    conn, string.Format(CHANGESET_BRANCH_UPDATE_QUERY, inSliceClause), brId);
                ExecuteUpdateChangesetsQuery(
                    conn, string.Format(REVISION_BRANCH_UPDATE_QUERY, inSliceClause), brId);

                finished = finished + sliceLength;
            }
        }

        /// <summary>
        /// Bulk-saves labels: object rows for all of them, then marker rows through BlockStorer. An
        /// empty list does nothing.
        /// </summary>
        public virtual void SaveLabels(
            RepId repId,
            List<MarkerInfo> labels,
            long replicationLogId,
            IOperationProgress progress)
        {
            if (labels.Count == 0) return;

            SaveRepObjectsFromObjectInfos(
                repId, labels, ObjectType.Marker, replicationLogId, progress);

            mBlockStorer.SaveLabels(repId, labels, progress);
        }

        /// <summary>
        /// Delegates parent changeset fixes to BlockStorer unless the list is empty.
        /// </summary>
        public virtual void FixParentCsetReferences(
            RepId repId,
            List<ChangesetInfo> csetReferences,
            IOperationProgress progress)
        {
            if (csetReferences.Count == 0) return;

            mBlockStorer.FixParentCsetReferences(repId, csetReferences, progress);
        }

        /// <summary>
        /// Delegates labeled-changeset updates to BlockStorer unless the list is empty.
        /// </summary>
        public virtual void UpdateLabeledCsets(
            RepId repId,
            IList<LabeledCset> labeledCsets,
            IOperationProgress progress)
        {
            if (labeledCsets.Count == 0)
                return;

            mBlockStorer.UpdateLabeledCsets(repId, labeledCsets, progress);
        }

        /// <summary>
        /// Exposes the blob store created in Initialize.
        /// </summary>
        internal IBlobStore GetBlobStore()
        {
            return mBlobStore;
        }

        /// <summary>
        /// Copies a non-generic list into a typed list. An element that is not a RepObjectInfo
        /// makes the foreach cast throw InvalidCastException.
        /// </summary>
        protected List<RepObjectInfo> GetRepObjectInfoList(IList objectInfos)
        {
            List<RepObjectInfo> repObjectInfos = new List<RepObjectInfo>(objectInfos.Count);

            foreach (RepObjectInfo repObject in objectInfos)
                repObjectInfos.Add(repObject);

            return repObjectInfos;
        }

        /// <summary>
        /// Returns the objects whose Id is not among the reference objects, keeping their order.
        /// With no reference objects, the same list instance is returned rather than a copy.
        /// Duplicate ids in referenceObjects make Dictionary.Add throw ArgumentException.
        /// </summary>
        protected List<T> FilterReferenceObjects<T>(
            List<T> newObjects, List<RepObjectInfo> referenceObjects)
            where T : RepObjectInfo
        {
            if (referenceObjects == null
                || referenceObjects.Count == 0)
                 return newObjects;

            List<T> objectsToSave = new List<T>(newObjects.Count);
            // The dictionary serves only as a set of ids; the values are always null.
            Dictionary<long, object> referenceObjectsMap = new Dictionary<long, object>();

            foreach (RepObjectInfo refCset in referenceObjects)
                referenceObjectsMap.Add(refCset.Id, null);

            foreach (T csInfo in newObjects)
            {
                if (!referenceObjectsMap.ContainsKey(csInfo.Id))
                    objectsToSave.Add(csInfo);
            }

            return objectsToSave;
        }

        /// <summary>
        /// Writes object rows for a batch of infos through a new RepObjectStorer. It passes along
        /// the seid and ACL caches so owners are resolved and ACL ids recorded the way
        /// SaveRepObject does for single objects.
        /// </summary>
        void SaveRepObjectsFromObjectInfos(
            RepId repId,
            IList objectInfos,
            ObjectType type,
            long replicationLogId,
            IOperationProgress progress)
        {
            RepObjectStorer dbStorer = new RepObjectStorer(
                repId, mDataConn, mSeidStore);

            dbStorer.SaveFromObjectInfos(
                GetRepObjectInfoList(objectInfos),
                type,
                replicationLogId,
                progress,
                mRepositorySeidCache,
                mRepositoryAclIdCache);
        }

        /// <summary>
        /// Fills the remaining {0} in the query with the branch parameter name and executes it with
        /// brId as that parameter. Errors are logged with the final SQL text and rethrown, and
        /// parameters are cleared before the command is released.
        /// </summary>
        void ExecuteUpdateChangesetsQuery(CmConnection conn, string query,
            long brId)
        {
            CmCommand command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

            try
            {
                string param_id_branch = mDataConn.GetParametersNamePrefix() + "branchid";

                command.CommandText = string.Format(query, param_id_branch);

                IDbDataParameter param_id_branch_par = command.CreateParameter();
                param_id_branch_par.ParameterName = param_id_branch;
                param_id_branch_par.Value = brId;

                command.Parameters.Add(param_id_branch_par);

                mDataConn.ExecuteNonQuery(conn, command);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in ExecuteUpdateChangesetsQuery " +
                                 "with query \"{0}\": {1}",
                                 command.CommandText, ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
            finally
            {
                command.Parameters.Clear();
                mDataConn.ReleaseCommand(conn, command);
            }
        }

        /// <summary>
        /// Keeps reviewuser consistent with the review's assignee; a null assignee counts as -1.
        /// For a new review, a reviewer row is inserted unless the assignee is -1. For an existing
        /// review, nothing changes if the assignee is already a reviewer. Otherwise a reviewer row
        /// is added for a real assignee, and if the review previously had exactly one user and that
        /// user was a reviewer, that row is deleted. Example: sole reviewer 7, new assignee 9:
        /// insert 9, delete 7.
        /// </summary>
        void SaveReviewAssignee(RepId repId,
                                long reviewId,
                                SEID assignee,
                                bool bIsNewReview,
                                CmConnection conn)
        {
            // Force creates the seid if it does not exist, so any non-null assignee gets an id.
            long assigneeId = (assignee == null) ?
                -1 :
                mSeidStore.GetOrCreateSeid(repId, assignee, UserCreationControl.Active.Force);

            if (bIsNewReview)
            {
                if (assigneeId == -1)
                    return;

                SaveReviewUser(repId, reviewId, assigneeId, ReviewUserType.Reviewer, conn);
                return;
            }

            // Read before any insert, so the checks below see the users as they were before this
            // call.
            List<ReviewUser> users = ReadReviewUsers(repId, reviewId, conn);

            if (ContainsReviewer(assigneeId, users))
                return;

            if (assigneeId != -1)
                SaveReviewUser(repId, reviewId, assigneeId, ReviewUserType.Reviewer, conn);

            // With several users, or a sole non-reviewer, the existing rows stay; only a single
            // existing reviewer is replaced, and it is removed even when the new assignee is null.
            if (users.Count != 1 || users[0].Type != (short)ReviewUserType.Reviewer)
                return;

            DeleteEntriesByField(conn, new long[] { users[0].Id },
                "reviewuser", "iobjid");
        }

        /// <summary>
        /// True only when the list has a row of type Reviewer for that user id. An empty list or
        /// the -1 "no assignee" id always gives false.
        /// </summary>
        static bool ContainsReviewer(long assigneeId, List<ReviewUser> users)
        {
            if (users.Count == 0 || assigneeId == -1)
                return false;

            Int16 reviewerType = (Int16)ReviewUserType.Reviewer;

            foreach (ReviewUser user in users)
            {
                if (user.UserId == assigneeId && user.Type == reviewerType)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Inserts one reviewuser row with a new repository object id and status 0. No object row
        /// is written for it, and all values are passed as parameters.
        /// </summary>
        void SaveReviewUser(
            RepId repId,
            long reviewId,
            long userId,
            ReviewUserType type,
            CmConnection conn)
        {
            long newId = mDataQuery.GetNextRepositoryObjectId(repId);

            CmCommand command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

            try
            {
                string param_id = mDataConn.GetParametersNamePrefix() + "id";
                string param_reviewid = mDataConn.GetParametersNamePrefix() + "reviewid";
                string param_userid = mDataConn.GetParametersNamePrefix() + "userid";
                string param_type = mDataConn.GetParametersNamePrefix() + "type";
                string param_status = mDataConn.GetParametersNamePrefix() + "status";

                command.CommandText = "INSERT INTO reviewuser " +
                    "(iobjid, fidreview, fiduser, itype, istatus) VALUES (" +
                    param_id + "," + param_reviewid + "," + param_userid +
                    "," + param_type + "," + param_status + ")";

                command.Parameters.Clear();
                command.AddNewParameter(param_id).Value = newId;
                command.AddNewParameter(param_reviewid).Value = reviewId;
                command.AddNewParameter(param_userid).Value = userId;
                command.AddNewParameter(param_type).Value = (Int16)type;
                command.AddNewParameter(param_status).Value = 0;
                command.ExecuteNonQuery();
            }
            finally
            {
                command.Parameters.Clear();
                mDataConn.ReleaseCommand(conn, command);
            }
        }

        /// <summary>
        /// Loads the id, user id and type of every reviewuser row for a review. Column 2 is read
        /// with GetInt16, so itype must hold a 16-bit compatible value.
        /// </summary>
        List<ReviewUser> ReadReviewUsers(
            RepId repId, long reviewId, CmConnection conn)
        {
            CmCommand command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

            try
            {
                string param_reviewid = mDataConn.GetParametersNamePrefix() + "reviewid";

                command.CommandText = "SELECT iobjid, fiduser, itype FROM reviewuser " +
                    "WHERE fidreview=" + param_reviewid;

                command.Parameters.Clear();
                command.AddNewParameter(param_reviewid).Value = reviewId;

                CmDataReader reader = mDataConn.ExecuteReader(conn, command);
                try
                {
                    List<ReviewUser> users = new List<ReviewUser>();

                    while (reader.Read())
                    {
                        ReviewUser user = new ReviewUser();
                        user.Id = reader.GetIntId(0);
                        user.UserId = reader.GetIntId(1);
                        user.Type = reader.Reader.GetInt16(2);
                        users.Add(user);
                    }

                    return users;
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

        /// <summary>
        /// Connection and SQL helper for every statement in this class; set by Initialize.
        /// </summary>
        protected DataConnection mDataConn;

        protected IRepositoryQuery mRepositoryQuery;
        /// <summary>
        /// Used for object-id allocation and for loading existing objects before updates.
        /// </summary>
        protected SqlDataQuery mDataQuery;

        /// <summary>
        /// Performs the bulk type-row writes for replicated data.
        /// </summary>
        protected BlockStorer mBlockStorer;
        protected IBlobStore mBlobStore;

        protected IDataManager mDataManager;

        /// <summary>
        /// Seid cache for the repositories database, used when saving triggers.
        /// </summary>
        protected SeidCache mRepositoriesSeidCache;
        /// <summary>
        /// Per-repository seid caches, used to translate owners on every object save.
        /// </summary>
        protected RepositorySeidCache mRepositorySeidCache;
        /// <summary>
        /// Per-repository ACL id caches, updated after every successful object-row save.
        /// </summary>
        protected RepositoryAclIdCache mRepositoryAclIdCache;
        protected SeidStore mSeidStore;

        /// <summary>
        /// The doubled braces survive the first string.Format as {0}, which a second Format
        /// replaces with the branch parameter name; the single {0} takes the IN list.
        /// </summary>
        const string CHANGESET_BRANCH_UPDATE_QUERY =
            "UPDATE changeset SET fidbranch = {{0}} " +
            "WHERE ichangesetid IN ({0})";

        /// <summary>
        /// Same two-stage format as the changeset query, applied to revisions by their fidchangeset
        /// value.
        /// </summary>
        const string REVISION_BRANCH_UPDATE_QUERY =
            "UPDATE revision SET fidbranch = {{0}} " +
            "WHERE fidchangeset IN ({0})";

        /// <summary>
        /// General error and timing log for this store.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("SqlDataStore");
        /// <summary>
        /// Receives the branch-save timing messages from SaveBranch.
        /// </summary>
        static readonly ILog mBranchHandlerLog = LogManager.GetLogger("BranchHandler");
        /// <summary>
        /// Receives one entry per delete statement run by DeleteEntriesByField and DeleteItemFull.
        /// </summary>
        static readonly ILog mLogDelete = LogManager.GetLogger("Delete");

        /// <summary>
        /// Row of reviewuser as read by ReadReviewUsers: its own object id, the user's seid id and
        /// the user type.
        /// </summary>
        class ReviewUser
        {
            internal long Id;
            internal long UserId;
            internal Int16 Type;
        }
    }
}
