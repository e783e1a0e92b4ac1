/*
 * Supplies the cloner with all objects of one kind per method. Each method runs a fixed SQL query
 * through the SqlReplicatorReader and maps each row with that kind's reader. Most queries join the
 * kind's table with the object table on iobjid, which adds the timestamp, owner, ACL, comment and
 * both GUID halves. Revision merges read only their own table. Reviews get a second pass through
 * SqlDataQuery to fill in assignee ids. The name string given with each query goes to
 * ReadObjectsFromQuery with the query.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Security;

namespace Codice.CM.Data.Replication
{
    /// <summary>
    /// Holds no state of its own besides the three collaborators, so each call runs its query
    /// afresh.
    /// </summary>
    internal class SqlClonerQuery : IClonerQuery
    {
        internal SqlClonerQuery(SqlReplicatorReader reader,
                RepositorySeidCache repositorySeidCache, SqlDataQuery dataQuery)
        {
            mReader = reader;
            mRepositorySeidCache = repositorySeidCache;
            mDataQuery = dataQuery;
        }

        List<BranchInfo> IClonerQuery.GetAllBranches(
            RepId repId, ICancelableProcess cancelableProcess)
        {
            // Branches come back in ascending branch object id order, and each one carries its
            // parent and changeset id.
            const string BRANCH_QUERY = @"
SELECT 
       b.iobjid as iobjid,
       b.sname as sname,
       b.fidparent as fidparent,
       b.ssmart as ssmart,
       b.ichangesetid as ichangesetid ,
       o.dtimestamp as dtimestamp,
       o.fidowner as fidowner, 
       o.fidacl as fidacl ,
       o.scomment as scomment ,
       o.iguidhigh as iguidhigh,
       o.iguidlow as iguidlow
FROM branch b, object o 
WHERE b.iobjid = o.iobjid
ORDER BY b.iobjid";

            return mReader.ReadObjectsFromQuery(repId, BRANCH_QUERY,
                BranchReader.Read, "FetchBranch", cancelableProcess);
        }

        List<ItemInfo> IClonerQuery.GetAllItems(
            RepId repId, ICancelableProcess cancelableProcess)
        {
            // DISTINCT drops duplicate rows from the item/object join. Unlike the branch query
            // there is no ORDER BY, so rows come in whatever order the database returns them.
            const string ITEM_QUERY = @"
SELECT DISTINCT 
       i.iobjid as iobjid,
       i.itype as itype ,
       o.dtimestamp as dtimestamp,
       o.fidowner as fidowner, 
       o.fidacl as fidacl ,
       o.scomment as scomment ,
       o.iguidhigh as iguidhigh,
       o.iguidlow as iguidlow
FROM object o, item i WHERE i.iobjid = o.iobjid ";

            // ItemReader is an instance reader, so its Read method is passed as the row mapper.
            ItemReader reader = new ItemReader(null);
            return mReader.ReadObjectsFromQuery(repId, ITEM_QUERY,
                reader.Read, "FetchItems", cancelableProcess);
        }

        List<ChangesetInfo> IClonerQuery.GetAllChangesets(
            RepId repId, ICancelableProcess cancelableProcess)
        {
            // Changesets with a negative ichangesetid are excluded. The rest come in ascending
            // changeset id order, with branch, parent and root revision ids.
            const string CHANGESET_QUERY =
                @"SELECT 
                      o.dtimestamp as dtimestamp,
                      o.fidowner as fidowner, 
                      o.fidacl as fidacl ,
                      o.scomment as scomment ,
                      o.iguidhigh as iguidhigh,
                      o.iguidlow as iguidlow ,
                      cs.iobjid as iobjid,
                      cs.ichangesetid as ichangesetid,
                      cs.fidbranch as fidbranch,
                      cs.iparentid as iparentid,
                      cs.scomplete as scomplete,
                      cs.fidrootrevision as fidrootrevision
                  FROM object o, changeset cs
                  WHERE o.iobjid = cs.iobjid
                  AND   cs.ichangesetid >= 0
                  ORDER BY cs.ichangesetid ASC ";

            return mReader.ReadObjectsFromQuery(repId,
                CHANGESET_QUERY, ChangesetReader.Read,
                "FetchBranchChangesets", cancelableProcess);
        }

        List<ReviewInfo> IClonerQuery.GetAllReviews(
            RepId repId, ICancelableProcess cancelableProcess)
        {
            const string REVIEW_QUERY = @"SELECT 
       rv.iobjid as iobjid,
       rv.stitle as stitle,
       rv.fidtarget as fidtarget,
       rv.itargettype as itargettype,
       rv.istatus as istatus,
       rv.dmodified as dmodified,
       o.dtimestamp as dtimestamp,
       o.fidowner as fidowner,
       o.fidacl as fidacl,
       o.scomment as scomment,
       o.iguidhigh as iguidhigh,
       o.iguidlow as iguidlow
FROM object o
     INNER JOIN review rv ON o.iobjid = rv.iobjid";

            // The review query reads no assignees, so reviews are incomplete at this point.
            List<ReviewInfo> reviews = mReader.ReadObjectsFromQuery(repId, REVIEW_QUERY,
                ReviewReader.Read, "FetchReviews", cancelableProcess);

            // FillReviewAssigneeId adds the assignee ids to the list just read, so the list is
            // returned only after this fill.
            mDataQuery.FillReviewAssigneeId(repId, reviews);

            return reviews;
        }

        List<ReviewCommentInfo> IClonerQuery.GetAllReviewComments(
            RepId repId, ICancelableProcess cancelableProcess)
        {
            // Each review comment row links a review, a revision and a location spec.
            const string REVIEW_COMMENT_QUERY = @"
SELECT  rvc.iobjid as iobjid,
        rvc.fidreview as fidreview,
        rvc.fidrevision as fidrevision,
        rvc.slocationspec as slocationspec ,
        o.dtimestamp as dtimestamp,
        o.fidowner as fidowner, 
        o.fidacl as fidacl ,
        o.scomment as scomment ,
        o.iguidhigh as iguidhigh,
        o.iguidlow as iguidlow 
 FROM object o, reviewcomment rvc WHERE rvc.iobjid = o.iobjid ";

            return mReader.ReadObjectsFromQuery(repId, REVIEW_COMMENT_QUERY,
                ReviewCommentReader.Read, "FetchReviewComments", cancelableProcess);
        }

        List<AttributeInfo> IClonerQuery.GetAllAttributes(
            RepId repId, ICancelableProcess cancelableProcess)
        {
            // Reads attribute definitions by name only. Their values come from the realizations
            // query below.
            const string ATTRIBUTE_QUERY = @"
SELECT  a.iobjid as iobjid,
        a.sname as sname ,
        o.dtimestamp as dtimestamp,
        o.fidowner as fidowner, 
        o.fidacl as fidacl ,
        o.scomment as scomment ,
        o.iguidhigh as iguidhigh,
        o.iguidlow as iguidlow 
 FROM object o
        INNER JOIN attribute a ON o.iobjid = a.iobjid";


            return mReader.ReadObjectsFromQuery(repId, ATTRIBUTE_QUERY,
                AttributeReader.Read, "FetchAttributesToLoad", cancelableProcess);
        }

        List<ReplicatedAttributeRealization> IClonerQuery.GetAllAttributeRealizations(
            RepId repId, ICancelableProcess cancelableProcess)
        {
            // Each realization ties an attribute to a source object with a string value.
            const string ATTRIBUTE_REALIZATION_QUERY = @"
SELECT  ar.iobjid as iobjid,
        ar.fidattribute as fidattribute,
        ar.fidsourceobject as fidsourceobject,
        ar.svalue as svalue ,
        o.dtimestamp as dtimestamp,
        o.fidowner as fidowner, 
        o.fidacl as fidacl ,
        o.scomment as scomment ,
        o.iguidhigh as iguidhigh,
        o.iguidlow as iguidlow 
FROM attributerealizations ar
        INNER JOIN object o ON ar.iobjid = o.iobjid ";

            return mReader.ReadObjectsFromQuery(repId, ATTRIBUTE_REALIZATION_QUERY,
                AttributeRealizationReader.Read, "FetchtAttributeRealizations", cancelableProcess);
        }

        List<MarkerInfo> IClonerQuery.GetAllLabels(
            RepId repId, ICancelableProcess cancelableProcess)
        {
            // Labels are read from the marker table. fidchangeset has no alias, so it keeps its
            // column name.
            const string LABEL_QUERY = @"
SELECT  m.iobjid as iobjid,
        m.sname as sname,
        m.fidchangeset ,
        o.dtimestamp as dtimestamp,
        o.fidowner as fidowner, 
        o.fidacl as fidacl ,
        o.scomment as scomment ,
        o.iguidhigh as iguidhigh,
        o.iguidlow as iguidlow 
FROM marker m
   INNER JOIN object o ON o.iobjid = m.iobjid";

            return mReader.ReadObjectsFromQuery(repId, LABEL_QUERY,
                LabelReader.Read, "FetchLabelsToLoad", null);
        }

        List<LinkInfo> IClonerQuery.GetAllLinks(
            RepId repId, ICancelableProcess cancelableProcess)
        {
            // Reads link types by name. Their uses are read separately as link realizations.
            const string LINK_QUERY = @"
SELECT  l.iobjid as iobjid,
        l.sname as sname , 
        o.dtimestamp as dtimestamp,
        o.fidowner as fidowner, 
        o.fidacl as fidacl ,
        o.scomment as scomment ,
        o.iguidhigh as iguidhigh,
        o.iguidlow as iguidlow
FROM object o, link l WHERE l.iobjid = o.iobjid";

            return mReader.ReadObjectsFromQuery(repId, LINK_QUERY, LinkReader.Read,
                "FetchLinksTypes", cancelableProcess);
        }

        List<ReplicatedLinkRealization> IClonerQuery.GetAllLinkRealizations(
            RepId repId, ICancelableProcess cancelableProcess)
        {
            // Each link realization joins a link to a source and a destination object.
            const string LINK_REALIZATION_QUERY = @"
SELECT  lr.iobjid as iobjid,
        lr.fidlink as fidlink,
        lr.fidsourceobject as fidsourceobject,
        lr.fiddestinationobject as fiddestinationobject ,
        o.dtimestamp as dtimestamp,
        o.fidowner as fidowner, 
        o.fidacl as fidacl ,
        o.scomment as scomment ,
        o.iguidhigh as iguidhigh,
        o.iguidlow as iguidlow
FROM object o, linkrealization lr WHERE lr.iobjid = o.iobjid";


            // Like ItemReader, this reader is built as an instance, and its Read method is passed
            // as the row mapper.
            LinkRealizationReader linkRealReader = new LinkRealizationReader(null);
            return mReader.ReadObjectsFromQuery(repId, LINK_REALIZATION_QUERY,
                linkRealReader.Read, "FetchLinksRealsToChangesets",
                cancelableProcess);
        }

        List<ReplicatedRevisionMerge> IClonerQuery.GetAllRevisionMerges(
            RepId repId, ICancelableProcess cancelableProcess)
        {
            // Revision merges have no object row, so they carry no timestamp, owner, ACL, comment
            // or GUID. Each row is a source and destination revision pair with a type and the link
            // realization id.
            const string REV_MERGE_SQL = @"
SELECT 
rm.fidsourcerevision as fidsourcerevision,
rm.fiddestinationrevision as fiddestinationrevision,
rm.itype as itype,
rm.fidlinkrealization as fidlinkrealization
FROM revisionmerge rm ";

            return mReader.ReadObjectsFromQuery(repId, REV_MERGE_SQL,
                RevisionMergeReader.Read, "FetchRevisionMerges", cancelableProcess);
        }

        List<ReplicatedMoveRealization> IClonerQuery.GetAllMoveRealizations(
            RepId repId, ICancelableProcess cancelableProcess)
        {
            // Each move realization records the item, plus the source and destination directory
            // revisions and paths.
            const string MOVE_REALIZATION_QUERY = @"SELECT 
        mr.iobjid as iobjid,
        mr.fiditem as fiditem,
        mr.fidsourcedirrev as fidsourcedirrev,
        mr.ssourcecmpath as ssourcecmpath, 
        mr.fiddestinationdirrev as fiddestinationdirrev,
        mr.sdestinationcmpath as sdestinationcmpath ,
        o.dtimestamp as dtimestamp,
        o.fidowner as fidowner, 
        o.fidacl as fidacl ,
        o.scomment as scomment ,
        o.iguidhigh as iguidhigh,
        o.iguidlow as iguidlow
FROM moverealization mr, object o WHERE mr.iobjid = o.iobjid";

            MoveRealizationReader moveRealReader = new MoveRealizationReader(null);
            return mReader.ReadObjectsFromQuery(repId, MOVE_REALIZATION_QUERY,
                moveRealReader.Read, "FetchMoveRealizations",
                cancelableProcess);
        }

        /// <summary>
        /// Each call builds a new SqlSeidIdResolver over the same reader and repository SEID cache.
        /// </summary>
        ISeidIdResolver IClonerQuery.GetSeidIdResolver()
        {
            return new SqlSeidIdResolver(mReader, mRepositorySeidCache);
        }

        /// <summary>
        /// mRepositorySeidCache is used only by the SEID id resolver. mDataQuery is used only to
        /// fill review assignees.
        /// </summary>
        SqlReplicatorReader mReader;
        RepositorySeidCache mRepositorySeidCache;
        SqlDataQuery mDataQuery;
    }
}
