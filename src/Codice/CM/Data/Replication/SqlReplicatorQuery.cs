/*
 * Reads repository data for replication from the SQL database. Most methods build a select that
 * joins a domain table with the object table for timestamp, owner, ACL, comment and GUID columns.
 * They hand that select to the shared SqlReplicatorReader in one of two forms: a full query scoped
 * to a branch, or a column list, table expression and key column to match against a list of ids. A
 * per-row reader callback and an operation name go with it. Several methods run two to five such
 * reads and append the lists in order. Review assignees are filled through SqlDataQuery, and SEID
 * lookups go through the RepositorySeidCache.
 */
using System;
using System.Data;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Data.Security;
using Codice.CM.Server.Serialization.Replication;
using ServerSeid = Codice.CM.Common.SEID;

namespace Codice.CM.Data.Replication
{
    internal class SqlReplicatorQuery : IReplicatorQuery
    {
        /// <summary>
        /// Only stores the three collaborators; nothing is checked for null here, so a null
        /// argument shows up only when a method that uses it runs.
        /// </summary>
        internal SqlReplicatorQuery(
            SqlReplicatorReader reader,
            RepositorySeidCache repositorySeidCache,
            SqlDataQuery dataQuery
            )
        {
            mReader = reader;
            mRepositorySeidCache = repositorySeidCache;
            mDataQuery = dataQuery;
        }

        /// <summary>
        /// Copies the object-table columns from the current row into objInfo. The row must expose
        /// scomment, dtimestamp, fidowner, fidacl and the GUID columns under exactly those names,
        /// which is the aliasing every object-joined select in this class uses.
        /// </summary>
        static internal void ReadRepObjectInfo(
            IDataReader reader,
            ProviderName provider,
            RepObjectInfo objInfo)
        {
            // Comment and timestamp pass through ObjectManager.CheckNull, but owner and ACL go
            // straight to Convert.ToInt64, which throws on DBNull, so a null fidowner or fidacl
            // makes the whole read fail.
            objInfo.Comment = (string)ObjectManager.CheckNull(reader["scomment"]);
            // The timestamp conversion takes the provider because the stored timestamp
            // representation is handled per database provider by DataParam.
            objInfo.UtcTimeStamp = DataParam.GetTimeStamp(
                provider,
                ObjectManager.CheckNull(reader["dtimestamp"]));
            objInfo.FIdOwner = System.Convert.ToInt64(reader["fidowner"]);
            // The GUID is rebuilt from the whole row, not from one column, which is why each
            // select projects both iguidhigh and iguidlow.
            objInfo.GUID = GuidReader.ReadGuid(reader);
            objInfo.FIdAcl = System.Convert.ToInt64(reader["fidacl"]);
        }

        /// <summary>
        /// Runs two reads and returns their concatenation. First come all items with at least one
        /// revision on branchId; then any ids in itemIdsToLoad that the first read did not return
        /// are loaded by id. Example: itemIdsToLoad is {5, 9} and the branch has revisions of items
        /// 5 and 7. The first read returns 5 and 7, the leftover set is {9}, and the second read
        /// adds 9, giving 5, 7, 9.
        /// </summary>
        List<ItemInfo> IReplicatorQuery.GetBranchItems(
            RepId repId,
            long branchId,
            ICollection<long> itemIdsToLoad,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress
        )
        {
            // One ItemReader built over itemIdsToLoad is the row callback for both reads below.
            ItemReader itemReader = new ItemReader(itemIdsToLoad);

            // The join yields one row per revision, so DISTINCT is what collapses an item with
            // many revisions on the branch into a single ItemInfo.
            List<ItemInfo> itemInfos = mReader.ReadObjectsFromQuery<ItemInfo>(
                repId,
                string.Format(
                 @"SELECT DISTINCT  i.iobjid as iobjid, i.itype as itype , 
                        o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                        o.fidacl as fidacl , o.scomment as scomment , o.iguidhigh as iguidhigh, o.iguidlow as iguidlow
                FROM revision r, object o, item i
                WHERE 
                  i.iobjid = o.iobjid
                  AND i.iobjid = r.fiditem
                  AND r.fidbranch = {0}",
                 branchId),
                itemReader.Read,
                "FetchItems",
                cancelableProcess,
                replicatorProgress);

            // Working on a copy leaves the caller's collection untouched; removing an id that was
            // not requested, such as 7 in the example, is a no-op for a HashSet.
            HashSet<long> itemIdsFound = new HashSet<long>(itemIdsToLoad);
            foreach (ItemInfo itemInfo in itemInfos)
                itemIdsFound.Remove(itemInfo.Id);

            // This read joins only item and object, without revision, so it matches the leftover
            // ids whatever branch their revisions are on.
            itemInfos.AddRange(
                mReader.ReadObjectsFromIds<ItemInfo>(
                    repId,
                    @" i.iobjid as iobjid, i.itype as itype , 
                        o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                        o.fidacl as fidacl , o.scomment as scomment , o.iguidhigh as iguidhigh, o.iguidlow as iguidlow ",
                    @"item i INNER JOIN object o ON i.iobjid = o.iobjid",
                    "i.iobjid",
                    itemIdsFound,
                    itemReader.Read,
                    "FetchItems",
                    cancelableProcess,
                    replicatorProgress));
            return itemInfos;
        }

        /// <summary>
        /// Loads branches by object id (key column b.iobjid); this method takes no
        /// ReplicatorProgress and passes null in its place.
        /// </summary>
        List<BranchInfo> IReplicatorQuery.GetBranchesFromIds(
            RepId repId,
            ICollection<long> branchIds,
            ICancelableProcess cancelableProcess
        )
        {
            return mReader.ReadObjectsFromIds<BranchInfo>(
                repId,
                @" b.iobjid as iobjid, b.sname as sname, b.fidparent as fidparent, b.ssmart as ssmart, b.ichangesetid as ichangesetid , 
                    o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                    o.fidacl as fidacl , o.scomment as scomment , o.iguidhigh as iguidhigh, o.iguidlow as iguidlow ",
                @"branch b INNER JOIN object o ON b.iobjid = o.iobjid",
                "b.iobjid",
                branchIds,
                BranchReader.Read,
                "FetchBranch",
                cancelableProcess,
                null);
        }

        /// <summary>
        /// Labels are marker rows whose changeset belongs to brId. The branch filter sits in the
        /// inner join's ON clause, so markers on changesets of other branches drop out.
        /// </summary>
        List<MarkerInfo> IReplicatorQuery.GetBranchLabels(
            RepId repId,
            long brId,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress
        )
        {
            return mReader.ReadObjectsFromQuery<MarkerInfo>(
                repId,
                string.Format(
                 @"SELECT  m.iobjid as iobjid, m.sname as sname, m.fidchangeset , 
                        o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                        o.fidacl as fidacl , o.scomment as scomment , o.iguidhigh as iguidhigh, o.iguidlow as iguidlow
                FROM marker m
                    INNER JOIN changeset cs
                        ON (cs.ichangesetid = m.fidchangeset AND cs.fidbranch = {0})
                    INNER JOIN object o ON (o.iobjid = m.iobjid)",
                 brId),
                LabelReader.Read,
                "FetchLabelsToLoad",
                cancelableProcess,
                replicatorProgress);
        }

        /// <summary>
        /// The key column is rvc.fidreview, not the comment's own id, so reviewsIds must be review
        /// ids and the result is every comment of those reviews.
        /// </summary>
        List<ReviewCommentInfo> IReplicatorQuery.GetReviewComments(
            RepId repId,
            List<long> reviewsIds,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress
        )
        {
            return mReader.ReadObjectsFromIds<ReviewCommentInfo>(
               repId,
               @" rvc.iobjid as iobjid, rvc.fidreview as fidreview, rvc.fidrevision as fidrevision, 
                    rvc.slocationspec as slocationspec , 
                    o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                    o.fidacl as fidacl , 
                    o.scomment as scomment , 
                    o.iguidhigh as iguidhigh, o.iguidlow as iguidlow ",
               @"reviewcomment rvc INNER JOIN object o ON rvc.iobjid = o.iobjid",
               "rvc.fidreview",
               reviewsIds,
               ReviewCommentReader.Read,
               "FetchReviewComments",
               cancelableProcess,
               replicatorProgress);
        }

        /// <summary>
        /// Combines two sets of reviews: those whose target is the branch itself and those whose
        /// target is a changeset on the branch. Assignees are filled afterwards on the combined
        /// list.
        /// </summary>
        List<ReviewInfo> IReplicatorQuery.GetBranchReviews(
            RepId repId,
            long brId,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress
        )
        {
            // Branch reviews match on target type Branch with fidtarget equal to brId, so brId is
            // used here as the branch's object id.
            string queryForBranchCreatedReviews = string.Format(
                @"SELECT  rv.iobjid as iobjid, rv.stitle as stitle, rv.fidtarget as fidtarget, 
                        rv.itargettype as itargettype, rv.istatus as istatus, rv.dmodified as dmodified, 
                        o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                        o.fidacl as fidacl , o.scomment as scomment , o.iguidhigh as iguidhigh, o.iguidlow as iguidlow  
                FROM object o
                    INNER JOIN review rv ON o.iobjid = rv.iobjid 
                WHERE rv.itargettype = {0} 
                  AND rv.fidtarget = {1}",
                (int) ObjectType.Branch, brId);

            List<ReviewInfo> reviews = mReader.ReadObjectsFromQuery (
               repId,
               queryForBranchCreatedReviews,
               ReviewReader.Read,
               "FetchReviews",
               cancelableProcess,
               replicatorProgress);

            // For changeset reviews the fidtarget column is replaced by cs.iobjid. The returned
            // target is therefore the changeset's object id, not the changeset number stored in
            // rv.fidtarget. Example: a review with fidtarget 12 on changeset 12, whose iobjid is
            // 3400, comes back with target 3400.
            string queryForChangesetCreatedReviews = string .Format (
                @"SELECT rv.iobjid as iobjid, rv.stitle as stitle,
                       cs.iobjid as fidtarget,
                       rv.itargettype as itargettype, rv.istatus as istatus,
                       rv.dmodified as dmodified, o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                        o.fidacl as fidacl , o.scomment as scomment , o.iguidhigh as iguidhigh, o.iguidlow as iguidlow  
                FROM object o
                       INNER JOIN review rv ON o.iobjid = rv.iobjid
                       INNER JOIN changeset cs ON rv.fidtarget = cs.ichangesetid 
                WHERE rv.itargettype = {0}   
                   AND rv.fidtarget = cs.ichangesetid    
                   AND cs.fidbranch = {1} ",
                   (int) ObjectType.ChangeSet, brId);

            reviews.AddRange (
                mReader.ReadObjectsFromQuery (repId, queryForChangesetCreatedReviews,
                    ReviewReader.Read,
                    "FetchReviews",
                    cancelableProcess,
                    replicatorProgress));

            // The selects project no assignee column, so this second step supplies it. It runs
            // once, after both lists are merged, so branch and changeset reviews both get
            // assignees.
            mDataQuery.FillReviewAssigneeId(repId, reviews);

            return reviews;
        }

        /// <summary>
        /// Loads attribute definitions by their object id (key column a.iobjid).
        /// </summary>
        List<AttributeInfo> IReplicatorQuery.GetAttributes(
            RepId repId,
            List<long> attributeIdsToLoad,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress
        )
        {
            return mReader.ReadObjectsFromIds<AttributeInfo>(
                repId,
                @" a.iobjid as iobjid, a.sname as sname 
                    , o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                        o.fidacl as fidacl , o.scomment as scomment , o.iguidhigh as iguidhigh, o.iguidlow as iguidlow ",
                @"object o INNER JOIN attribute a ON o.iobjid = a.iobjid",
                "a.iobjid",
                attributeIdsToLoad,
                AttributeReader.Read,
                "FetchAttributesToLoad",
                cancelableProcess,
                replicatorProgress);
        }

        /// <summary>
        /// Only complete changesets (scomplete = 'T') of the branch are returned, ordered by
        /// ascending changeset number.
        /// </summary>
        List<ChangesetInfo> IReplicatorQuery.GetChangesets(
            RepId repId,
            long branchId,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress
        )
        {
            return mReader.ReadObjectsFromQuery<ChangesetInfo>(
                repId,
                string.Format(
                 @"SELECT  o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                        o.fidacl as fidacl , o.scomment as scomment , 
                        o.iguidhigh as iguidhigh, o.iguidlow as iguidlow ,
                        cs.iobjid as iobjid, cs.ichangesetid as ichangesetid, cs.fidbranch as fidbranch,
                        cs.iparentid as iparentid, cs.scomplete as scomplete, cs.fidrootrevision as fidrootrevision
                FROM object o, changeset cs
                WHERE 
                  o.iobjid = cs.iobjid AND
                  cs.scomplete = 'T' AND 
                  cs.fidbranch = {0}
                ORDER BY cs.ichangesetid ASC",
                 branchId),
                ChangesetReader.Read,
                "FetchBranchChangesets",
                cancelableProcess,
                replicatorProgress);
        }

        /// <summary>
        /// The key column is cs.ichangesetid, so the ids are changeset numbers, not object ids. No
        /// branch or scomplete filter applies, so these may be incomplete or on other branches.
        /// </summary>
        List<ChangesetInfo> IReplicatorQuery.GetPartialChangesets(
            RepId repId,
            List<long> pendingToReadCsetIds,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress
        )
        {
            return mReader.ReadObjectsFromIds<ChangesetInfo>(
                repId,
                @" o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                    o.fidacl as fidacl , o.scomment as scomment , 
                    o.iguidhigh as iguidhigh, o.iguidlow as iguidlow ,
                    cs.iobjid as iobjid, cs.ichangesetid as ichangesetid, cs.fidbranch as fidbranch,
                    cs.iparentid as iparentid, cs.scomplete as scomplete, cs.fidrootrevision as fidrootrevision ",
                @"changeset cs INNER JOIN object o ON cs.iobjid = o.iobjid",
                "cs.ichangesetid",
                pendingToReadCsetIds,
                ChangesetReader.Read,
                "LoadOutsideBranchChangesets",
                cancelableProcess,
                replicatorProgress);
        }

        /// <summary>
        /// Selects move realizations whose object timestamp lies in the inclusive range from
        /// startingDate to endDate. The two dates are bound as parameters rather than formatted
        /// into the SQL.
        /// </summary>
        List<ReplicatedMoveRealization> IReplicatorQuery.GetMoveRealizations(
            RepId repId,
            DateTime startingDate,
            DateTime endDate,
            Dictionary<long, ReplicatedObjectInfoPusher> replicatedObjects,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress
        )
        {
            // Each parameter name is the reader's prefix followed by a fixed word. The same
            // strings are written into the query text and passed to ReadObjectsInDateRange, so the
            // placeholder and its binding always match. With prefix P the query contains P +
            // "initialtimestamp".
            string initialTimeStampName = mReader.GetParametersNamePrefix().ToString() + "initialtimestamp";
            string finalTimeStampName = mReader.GetParametersNamePrefix().ToString() + "finaltimestamp";

            string query = string.Format(
                @"SELECT  mr.iobjid as iobjid, mr.fiditem as fiditem, mr.fidsourcedirrev as fidsourcedirrev, mr.ssourcecmpath as ssourcecmpath, 
                        mr.fiddestinationdirrev as fiddestinationdirrev, mr.sdestinationcmpath as sdestinationcmpath , 
                        o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                        o.fidacl as fidacl , o.scomment as scomment , 
                        o.iguidhigh as iguidhigh, o.iguidlow as iguidlow
                FROM moverealization mr, object o
                WHERE 
                  mr.iobjid = o.iobjid
                  AND o.dtimestamp >= {0} AND o.dtimestamp <= {1}",
                 initialTimeStampName,
                 finalTimeStampName);

            // The row callback is an instance built over replicatedObjects rather than a static
            // reader.
            MoveRealizationReader moveRealReader = new MoveRealizationReader(replicatedObjects);

            return mReader.ReadObjectsInDateRange<ReplicatedMoveRealization>(
                repId,
                query,
                initialTimeStampName,
                startingDate,
                finalTimeStampName,
                endDate,
                moveRealReader.Read,
                "FetchMoveRealizations",
                cancelableProcess,
                replicatorProgress);
        }

        /// <summary>
        /// Collects attribute realizations attached to the branch and to objects related to it.
        /// Five reads, one per kind of source object, are appended in order with no de-duplication
        /// step. brId is compared both with revision and changeset branch columns and, in the last
        /// read, directly with fidsourceobject.
        /// </summary>
        List<ReplicatedAttributeRealization> IReplicatorQuery.GetAttributeRealizationsFromBranchObjects(
            RepId repId,
            long brId,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress
        )
        {
            // Item sources: the subquery groups revisions by item, so an item with many revisions
            // on the branch matches each realization only once.
            List<ReplicatedAttributeRealization> attrReals =
                mReader.ReadObjectsFromQuery(
                    repId,
                    string.Format(
                     @"SELECT  ar.iobjid as iobjid, ar.fidattribute as fidattribute, ar.fidsourceobject as fidsourceobject, ar.svalue as svalue , 
                            o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                            o.fidacl as fidacl , o.scomment as scomment , o.iguidhigh as iguidhigh, o.iguidlow as iguidlow 
                    FROM attributerealizations ar
                        INNER JOIN object o ON ar.iobjid = o.iobjid
                        INNER JOIN (SELECT r.fiditem as itemid
                                    FROM revision r
                                    WHERE r.fidbranch = {0} GROUP BY r.fiditem) i
                              ON ar.fidsourceobject = i.itemid",
                     brId),
                    AttributeRealizationReader.Read,
                    "FetchAttributeRealizations",
                    cancelableProcess,
                    replicatorProgress);

            // Label sources: markers whose changeset lies on the branch.
            attrReals.AddRange(
                mReader.ReadObjectsFromQuery<ReplicatedAttributeRealization>(
                    repId,
                    string.Format(
                     @"SELECT  ar.iobjid as iobjid, ar.fidattribute as fidattribute, ar.fidsourceobject as fidsourceobject, ar.svalue as svalue , 
                            o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                            o.fidacl as fidacl , o.scomment as scomment , o.iguidhigh as iguidhigh, o.iguidlow as iguidlow 
                    FROM attributerealizations ar
                        INNER JOIN object o ON ar.iobjid = o.iobjid
                        INNER JOIN marker m ON ar.fidsourceobject = m.iobjid
                        INNER JOIN changeset cs ON m.fidchangeset = cs.ichangesetid
                  WHERE cs.fidbranch = {0}",
                     brId),
                    AttributeRealizationReader.Read,
                    "FetchAttributeRealizations",
                    cancelableProcess,
                    replicatorProgress));

            // Revision sources: revisions on the branch, matched by the revision's object id.
            attrReals.AddRange(
                mReader.ReadObjectsFromQuery<ReplicatedAttributeRealization>(
                    repId,
                    string.Format(
                     @"SELECT  ar.iobjid as iobjid, ar.fidattribute as fidattribute, ar.fidsourceobject as fidsourceobject, ar.svalue as svalue , 
                            o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                            o.fidacl as fidacl , o.scomment as scomment , o.iguidhigh as iguidhigh, o.iguidlow as iguidlow 
                    FROM attributerealizations ar
                        INNER JOIN object o ON ar.iobjid = o.iobjid
                        INNER JOIN revision r ON ar.fidsourceobject = r.iobjid
                  WHERE r.fidbranch = {0}",
                     brId),
                    AttributeRealizationReader.Read,
                    "FetchAttributeRealizations",
                    cancelableProcess,
                    replicatorProgress));

            // Changeset sources: changesets on the branch, plus changeset number 0 whatever its
            // branch.
            attrReals.AddRange(
                mReader.ReadObjectsFromQuery<ReplicatedAttributeRealization>(
                    repId,
                    string.Format(
                     @"SELECT  ar.iobjid as iobjid, ar.fidattribute as fidattribute, ar.fidsourceobject as fidsourceobject, ar.svalue as svalue , 
                            o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                            o.fidacl as fidacl , o.scomment as scomment , o.iguidhigh as iguidhigh, o.iguidlow as iguidlow 
                    FROM attributerealizations ar
                        INNER JOIN object o ON ar.iobjid = o.iobjid
                        INNER JOIN changeset cs ON ar.fidsourceobject = cs.iobjid
                  WHERE cs.fidbranch = {0} or cs.ichangesetid = 0",
                     brId),
                    AttributeRealizationReader.Read,
                    "FetchAttributeRealizations",
                    cancelableProcess,
                    replicatorProgress));

            // The branch object itself as source, matched by comparing fidsourceobject directly
            // with brId.
            attrReals.AddRange(
                mReader.ReadObjectsFromQuery<ReplicatedAttributeRealization>(
                    repId,
                    string.Format(
                     @"SELECT  ar.iobjid as iobjid, ar.fidattribute as fidattribute, ar.fidsourceobject as fidsourceobject, ar.svalue as svalue , 
                            o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                            o.fidacl as fidacl , o.scomment as scomment , o.iguidhigh as iguidhigh, o.iguidlow as iguidlow 
                    FROM attributerealizations ar
                        INNER JOIN object o ON ar.iobjid = o.iobjid
                  WHERE ar.fidsourceobject = {0}",
                     brId),
                    AttributeRealizationReader.Read,
                    "FetchAttributeRealizations",
                    cancelableProcess,
                    replicatorProgress));

            return attrReals;
        }

        /// <summary>
        /// Maps numeric ids to SEIDs through the reader, using the cache passed in at construction.
        /// </summary>
        List<ServerSeid> IReplicatorQuery.GetSeidsFromIds(
            RepId repId,
            List<long> seidIds
        )
        {
            return mReader.ReadSeids(repId, seidIds, mRepositorySeidCache);
        }

        /// <summary>
        /// Selects only the id and GUID from the bare object table, with no domain join; no
        /// progress object is passed.
        /// </summary>
        List<ReplicatedObjectInfoPusher> IReplicatorQuery.GetUnconnectedObjects(
            RepId repId,
            List<long> unconnectedIds,
            ICancelableProcess cancelableProcess
        )
        {
            return mReader.ReadObjectsFromIds<ReplicatedObjectInfoPusher>(
                repId,
                "o.iobjid as iobjid,  o.iguidhigh as iguidhigh, o.iguidlow as iguidlow ",
                "object o",
                "o.iobjid",
                unconnectedIds,
                UnconnectedReader.Read,
                "FetchUnconnected",
                cancelableProcess,
                null);
        }

        /// <summary>
        /// Combines link realizations whose destination is a changeset on the branch with those
        /// whose source is one. A realization in both lists is kept once. Example: realization 77
        /// links two changesets of the same branch. Both reads return it, its id is already in
        /// realizationIds, and it is skipped the second time.
        /// </summary>
        List<ReplicatedLinkRealization> IReplicatorQuery.GetLinkRealizations(
            RepId repId,
            long branchId,
            ICollection<long> addedLinkReals,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress
        )
        {
            // The same reader instance, built over addedLinkReals, serves as the callback for both
            // reads.
            LinkRealizationReader linkRealReader = new LinkRealizationReader(addedLinkReals);

            List<ReplicatedLinkRealization> linkRealizationsToChangesets =
                mReader.ReadObjectsFromQuery(
                    repId,
                    string.Format(
                     @"SELECT  lr.iobjid as iobjid, lr.fidlink as fidlink, lr.fidsourceobject as fidsourceobject, lr.fiddestinationobject as fiddestinationobject , 
                            o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                            o.fidacl as fidacl , o.scomment as scomment , o.iguidhigh as iguidhigh, o.iguidlow as iguidlow 
                    FROM object o, linkrealization lr, changeset cs
                    WHERE lr.iobjid = o.iobjid
                      AND cs.fidbranch = {0} AND cs.iobjid = lr.fiddestinationobject",
                     branchId),
                    linkRealReader.Read,
                    "FetchLinksRealsToChangesets",
                    cancelableProcess,
                    replicatorProgress);

            // Records the ids from the first read so the second read's rows can be checked against
            // them.
            List<long> realizationIds = new List<long>(linkRealizationsToChangesets.Count);

            foreach (ReplicatedLinkRealization link in linkRealizationsToChangesets)
                realizationIds.Add(link.Id);

            List<ReplicatedLinkRealization> linkRealizationsFromChangesets =
                mReader.ReadObjectsFromQuery(
                repId,
                string.Format(
                 @"SELECT  lr.iobjid as iobjid, lr.fidlink as fidlink, lr.fidsourceobject as fidsourceobject, lr.fiddestinationobject as fiddestinationobject , 
                        o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                        o.fidacl as fidacl , o.scomment as scomment , o.iguidhigh as iguidhigh, o.iguidlow as iguidlow 
                FROM object o, linkrealization lr, changeset cs
                WHERE lr.iobjid = o.iobjid
                      AND cs.fidbranch = {0} AND cs.iobjid = lr.fidsourceobject",
                 branchId),
                linkRealReader.Read,
                "FetchLinksRealsFromChangesets",
                cancelableProcess,
                replicatorProgress);

            // Only rows from the second read are filtered; the list returned is the first list
            // with the new ones appended.
            foreach (ReplicatedLinkRealization link in linkRealizationsFromChangesets)
                if (!realizationIds.Contains(link.Id))
                    linkRealizationsToChangesets.Add(link);

            return linkRealizationsToChangesets;
        }

        /// <summary>
        /// Two by-id reads share the same columns and tables. The first matches realization ids
        /// (lr.iobjid) against intervalRealSrcIds, and the second matches source objects
        /// (lr.fidsourceobject) against intervalIds. The lists are appended without de-duplication,
        /// so a realization hit by both keys appears twice.
        /// </summary>
        List<ReplicatedLinkRealization> IReplicatorQuery.GetRelatedIntervals(
            RepId repId,
            List<long> intervalIds,
            List<long> intervalRealSrcIds,
            ICollection<long> addedLinkReals,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress
        )
        {
            string columns =
                @" lr.iobjid as iobjid, lr.fidlink as fidlink, lr.fidsourceobject as fidsourceobject, lr.fiddestinationobject as fiddestinationobject , 
                    o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                    o.fidacl as fidacl , o.scomment as scomment , o.iguidhigh as iguidhigh, o.iguidlow as iguidlow ";

            string tables = @"linkrealization lr INNER JOIN object o ON lr.iobjid = o.iobjid";
            // One LinkRealizationReader over addedLinkReals is the callback for both reads, as in
            // GetLinkRealizations.
            LinkRealizationReader linkRealReader = new LinkRealizationReader(addedLinkReals);

            List<ReplicatedLinkRealization> wlinkRealization =
                mReader.ReadObjectsFromIds<ReplicatedLinkRealization>(
                    repId,
                    columns,
                    tables,
                    "lr.iobjid",
                    intervalRealSrcIds,
                    linkRealReader.Read,
                    "FetchRelatedIntervalLinks",
                    cancelableProcess,
                    replicatorProgress);

            wlinkRealization.AddRange(
                mReader.ReadObjectsFromIds<ReplicatedLinkRealization>(
                    repId,
                    columns,
                    tables,
                    "lr.fidsourceobject",
                    intervalIds,
                    linkRealReader.Read,
                    "FetchRelatedIntervalLinks",
                    cancelableProcess,
                    replicatorProgress));

            return wlinkRealization;
        }

        /// <summary>
        /// Loads link types by their object id (key column l.iobjid).
        /// </summary>
        List<LinkInfo> IReplicatorQuery.GetLinksById(
            RepId repId,
            List<long> linkIds,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress
        )
        {
            return mReader.ReadObjectsFromIds<LinkInfo>(
                repId,
                @" l.iobjid as iobjid, l.sname as sname , 
                    o.dtimestamp as dtimestamp, o.fidowner as fidowner, 
                    o.fidacl as fidacl , o.scomment as scomment , o.iguidhigh as iguidhigh, o.iguidlow as iguidlow ",
                @"link l INNER JOIN object o ON l.iobjid = o.iobjid",
                "l.iobjid",
                linkIds,
                LinkReader.Read,
                "FetchLinksTypes",
                cancelableProcess,
                replicatorProgress);
        }

        /// <summary>
        /// Keyed by fidlinkrealization, so relevantLinkRealIds are link realization ids. There is
        /// no object join, so the rows carry only these four columns and no timestamp, owner, ACL,
        /// comment or GUID.
        /// </summary>
        List<ReplicatedRevisionMerge> IReplicatorQuery.GetRevisionMerges(
            RepId repId,
            List<long> relevantLinkRealIds,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress
        )
        {
            return mReader.ReadObjectsFromIds(
                repId,
                @"rm.fidsourcerevision as fidsourcerevision, rm.fiddestinationrevision as fiddestinationrevision,
                rm.itype as itype, rm.fidlinkrealization as fidlinkrealization ",
                "revisionmerge rm",
                "rm.fidlinkrealization",
                relevantLinkRealIds,
                RevisionMergeReader.Read,
                "FetchRevisionMerges",
                cancelableProcess,
                replicatorProgress);
        }

        /// <summary>
        /// Set once in the constructor. mReader runs every query, mRepositorySeidCache is used only
        /// by GetSeidsFromIds, and mDataQuery only by GetBranchReviews.
        /// </summary>
        SqlReplicatorReader mReader;
        RepositorySeidCache mRepositorySeidCache;
        SqlDataQuery mDataQuery;
    }
}
