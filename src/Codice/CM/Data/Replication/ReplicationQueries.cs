/*
 * Holds the SQL text replication runs against the repository database. Each query joins the table
 * of one object kind to object on iobjid, so every row also carries the shared object columns:
 * timestamp, owner, ACL, comment and the two GUID halves. ALL_REVISION_MERGES is the only query
 * without that join. Branch-scoped queries leave {0} and {1} as composite-format placeholders that
 * callers must fill before running them. The Get All queries read a whole kind with at most a
 * fixed filter.
 */
namespace Codice.CM.Data.Replication
{
    /// <summary>
    /// Contains only internal const strings, so each value is fixed at compile time and inlined
    /// where it is used.
    /// </summary>
    internal static class ReplicationQueries
    {
        #region Branch Methods

        /// <summary>
        /// DISTINCT is needed because the join with revision yields one row per revision; an item
        /// with three revisions on branch {0} would otherwise appear three times. Items are picked
        /// by having a revision whose fidbranch equals {0}.
        /// </summary>
        internal const string BRANCH_ITEMS =
            "SELECT DISTINCT " +
            " i.iobjid as iobjid, " +
            "i.itype as itype " +
            ", o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "FROM revision r, object o, item i " +
            "WHERE " +
            "  i.iobjid = o.iobjid " +
            "  AND i.iobjid = r.fiditem " +
            "  AND r.fidbranch = {0}";

        /// <summary>
        /// Labels come from the marker table. The inner join keeps only markers whose changeset has
        /// fidbranch {0}, so a label on a changeset of another branch is dropped. m.fidchangeset is
        /// selected without an alias.
        /// </summary>
        internal const string BRANCH_LABELS =
            "SELECT " +
            " m.iobjid as iobjid, " +
            "m.sname as sname, " +
            "m.fidchangeset " +
            ", o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "FROM marker m " +
            "   INNER JOIN changeset cs " +
            "       ON (cs.ichangesetid = m.fidchangeset AND cs.fidbranch = {0}) " +
            "   INNER JOIN object o ON (o.iobjid = m.iobjid)";

        /// <summary>
        /// {0} is compared with the review target type and {1} with the target id, so the caller
        /// decides which kind of target the id refers to.
        /// </summary>
        internal const string BRANCH_REVIEWS =
            "SELECT " +
            " rv.iobjid as iobjid, " +
            "rv.stitle as stitle, " +
            "rv.fidtarget as fidtarget, " +
            "rv.itargettype as itargettype, " +
            "rv.istatus as istatus, " +
            "rv.dmodified as dmodified, " +
            "o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "  FROM object o" +
            "        INNER JOIN review rv ON o.iobjid = rv.iobjid " +
            " WHERE rv.itargettype = {0}" +
            "   AND rv.fidtarget = {1}";

        /// <summary>
        /// Matches reviews whose fidtarget equals a changeset number (ichangesetid) on branch {1},
        /// but returns cs.iobjid under the fidtarget alias. Readers therefore get the changeset's
        /// object id, not the number stored in the review. For example, a review of changeset 12
        /// whose object id is 840 comes back with fidtarget 840. The fidtarget test in WHERE
        /// repeats the join condition.
        /// </summary>
        internal const string BRANCH_CHANGESET_REVIEWS =
            "SELECT rv.iobjid as iobjid, rv.stitle as stitle, " +
            "       cs.iobjid as fidtarget, " +
            "       rv.itargettype as itargettype, rv.istatus as istatus, " +
            "       rv.dmodified as dmodified, o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "  FROM object o" +
            "        INNER JOIN review rv ON o.iobjid = rv.iobjid" +
            "        INNER JOIN changeset cs ON rv.fidtarget = cs.ichangesetid " +
            " WHERE rv.itargettype = {0}" +
            "    AND rv.fidtarget = cs.ichangesetid" +
            "    AND cs.fidbranch = {1} ";

        /// <summary>
        /// The subquery groups the revisions of branch {0} by item, so each item appears once.
        /// Without the GROUP BY, an item with four revisions there would repeat each of its
        /// attribute realizations four times.
        /// </summary>
        internal const string BRANCH_ITEMS_ATTRIBUTE_REALIZATIONS =
            "SELECT " +
            " ar.iobjid as iobjid, " +
            "ar.fidattribute as fidattribute, " +
            "ar.fidsourceobject as fidsourceobject, " +
            "ar.svalue as svalue " +
            ", o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "  FROM attributerealizations ar" +
            "        INNER JOIN object o ON ar.iobjid = o.iobjid" +
            "        INNER JOIN (SELECT r.fiditem as itemid" +
            "                    FROM revision r" +
            "                    WHERE r.fidbranch = {0} GROUP BY r.fiditem) i" +
            "              ON ar.fidsourceobject = i.itemid";

        /// <summary>
        /// Attribute realizations attached to markers whose changeset belongs to branch {0}.
        /// </summary>
        internal const string BRANCH_LABELS_ATTRIBUTE_REALIZATIONS =
            "SELECT " +
            " ar.iobjid as iobjid, " +
            "ar.fidattribute as fidattribute, " +
            "ar.fidsourceobject as fidsourceobject, " +
            "ar.svalue as svalue " +
            ", o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "  FROM attributerealizations ar" +
            "        INNER JOIN object o ON ar.iobjid = o.iobjid" +
            "        INNER JOIN marker m ON ar.fidsourceobject = m.iobjid" +
            "        INNER JOIN changeset cs ON m.fidchangeset = cs.ichangesetid " +
            " WHERE cs.fidbranch = {0}";

        /// <summary>
        /// Joins on r.iobjid, so it matches attributes set on individual revisions of branch {0}.
        /// The items query above instead matches item ids taken from r.fiditem.
        /// </summary>
        internal const string BRANCH_REVISIONS_ATTRIBUTE_REALIZATIONS =
            "SELECT " +
            " ar.iobjid as iobjid, " +
            "ar.fidattribute as fidattribute, " +
            "ar.fidsourceobject as fidsourceobject, " +
            "ar.svalue as svalue " +
            ", o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "  FROM attributerealizations ar" +
            "        INNER JOIN object o ON ar.iobjid = o.iobjid" +
            "        INNER JOIN revision r ON ar.fidsourceobject = r.iobjid " +
            " WHERE r.fidbranch = {0}";

        /// <summary>
        /// The OR clause also returns attributes of changeset 0, whatever branch is asked for. With
        /// {0} = 7, rows for the changesets of branch 7 and rows for changeset 0 both come back.
        /// </summary>
        internal const string BRANCH_CHANGESETS_ATTRIBUTE_REALIZATIONS =
            "SELECT " +
            " ar.iobjid as iobjid, " +
            "ar.fidattribute as fidattribute, " +
            "ar.fidsourceobject as fidsourceobject, " +
            "ar.svalue as svalue " +
            ", o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "  FROM attributerealizations ar" +
            "        INNER JOIN object o ON ar.iobjid = o.iobjid" +
            "        INNER JOIN changeset cs ON ar.fidsourceobject = cs.iobjid " +
            " WHERE cs.fidbranch = {0} or cs.ichangesetid = 0";

        /// <summary>
        /// {0} is compared with ar.fidsourceobject, so it must be an object id; only attributes set
        /// directly on that one object are returned.
        /// </summary>
        internal const string BRANCH_ATTRIBUTE_REALIZATIONS =
            "SELECT " +
            " ar.iobjid as iobjid, " +
            "ar.fidattribute as fidattribute, " +
            "ar.fidsourceobject as fidsourceobject, " +
            "ar.svalue as svalue " +
            ", o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "  FROM attributerealizations ar" +
            "        INNER JOIN object o ON ar.iobjid = o.iobjid " +
            " WHERE ar.fidsourceobject = {0}";

        #endregion

        #region Get All methods

        /// <summary>
        /// Returns only changesets of branch {0} with scomplete = 'T', sorted by ascending
        /// changeset number. ALL_CHANGESETS applies no scomplete filter.
        /// </summary>
        internal const string ALL_BRANCH_CHANGESETS =
            "SELECT " +
            " o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            ", cs.iobjid as iobjid, " +
            "cs.ichangesetid as ichangesetid, " +
            "cs.fidbranch as fidbranch, " +
            "cs.iparentid as iparentid, " +
            "cs.scomplete as scomplete, " +
            "cs.fidrootrevision as fidrootrevision " +
            "FROM object o, changeset cs " +
            "WHERE " +
            "  o.iobjid = cs.iobjid " +
            "AND   cs.scomplete = 'T' " +
            "AND   cs.fidbranch = {0} " +
            "ORDER BY cs.ichangesetid ASC";

        /// <summary>
        /// Rows are sorted by branch object id.
        /// </summary>
        internal const string ALL_BRANCHES =
            "SELECT  b.iobjid as iobjid, b.sname as sname, b.fidparent as fidparent, " +
            "b.ssmart as ssmart, b.ichangesetid as ichangesetid " +
            ", o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "FROM branch b, object o WHERE b.iobjid = o.iobjid ORDER BY b.iobjid";

        /// <summary>
        /// Both bounds are inclusive, so a move whose object timestamp equals {1} exactly is
        /// included. The filter applies to o.dtimestamp, the object's timestamp.
        /// </summary>
        internal const string MOVE_REALIZATIONS_IN_DATE_INTERVAL =
            "SELECT " +
            " mr.iobjid as iobjid, " +
            "mr.fiditem as fiditem, " +
            "mr.fidsourcedirrev as fidsourcedirrev, " +
            "mr.ssourcecmpath as ssourcecmpath, " +
            " mr.fiddestinationdirrev as fiddestinationdirrev, " +
            "mr.sdestinationcmpath as sdestinationcmpath " +
            ", o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "FROM moverealization mr, object o " +
            "WHERE   mr.iobjid = o.iobjid " +
            "  AND o.dtimestamp >= {0} AND o.dtimestamp <= {1}";

        internal const string ALL_ITEMS = "SELECT DISTINCT " +
            " i.iobjid as iobjid, i.itype as itype " +
            ", o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "FROM object o, item i WHERE i.iobjid = o.iobjid ";

        /// <summary>
        /// Keeps only rows with ichangesetid &gt;= 0, so negative ids are skipped. Changesets of
        /// any scomplete value are included, and rows come in ascending changeset number.
        /// </summary>
        internal const string ALL_CHANGESETS =
            "SELECT " +
            " o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            ", cs.iobjid as iobjid, " +
            "cs.ichangesetid as ichangesetid, " +
            "cs.fidbranch as fidbranch, " +
            "cs.iparentid as iparentid, " +
            "cs.scomplete as scomplete, " +
            "cs.fidrootrevision as fidrootrevision " +
            "FROM object o, changeset cs " +
            "WHERE o.iobjid = cs.iobjid AND cs.ichangesetid >= 0 ORDER BY cs.ichangesetid ASC";

        internal const string ALL_REVIEW_COMMENTS =
            "SELECT  " +
            "rvc.iobjid as iobjid, " +
            "rvc.fidreview as fidreview, " +
            "rvc.fidrevision as fidrevision, " +
            "rvc.slocationspec as slocationspec " +
            ", o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            " FROM object o, reviewcomment rvc WHERE rvc.iobjid = o.iobjid ";

        /// <summary>
        /// Unlike BRANCH_REVIEWS, applies no target filter, so reviews of every target type and
        /// target are returned.
        /// </summary>
        internal const string ALL_REVIEWS =
            "SELECT " +
            " rv.iobjid as iobjid, " +
            "rv.stitle as stitle, " +
            "rv.fidtarget as fidtarget, " +
            "rv.itargettype as itargettype, " +
            "rv.istatus as istatus, " +
            "rv.dmodified as dmodified, " +
            "o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "  FROM object o" +
            "        INNER JOIN review rv ON o.iobjid = rv.iobjid";

        /// <summary>
        /// Returns attribute definitions only; the values set on objects come from the
        /// attributerealizations queries.
        /// </summary>
        internal const string ALL_ATTRIBUTES =
            "SELECT " +
            " a.iobjid as iobjid, " +
            "a.sname as sname " +
            ", o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "  FROM object o" +
            "        INNER JOIN attribute a ON o.iobjid = a.iobjid";

        internal const string ALL_ATTRIBUTE_REALIZATIONS =
            "SELECT " +
            " ar.iobjid as iobjid, " +
            "ar.fidattribute as fidattribute, " +
            "ar.fidsourceobject as fidsourceobject, " +
            "ar.svalue as svalue " +
            ", o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "  FROM attributerealizations ar" +
            "        INNER JOIN object o ON ar.iobjid = o.iobjid ";

        /// <summary>
        /// Same columns as BRANCH_LABELS but without the changeset join, so labels of every branch
        /// are returned.
        /// </summary>
        internal const string ALL_LABELS =
            "SELECT " +
            " m.iobjid as iobjid, " +
            "m.sname as sname, " +
            "m.fidchangeset " +
            ", o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "FROM marker m" +
            "    INNER JOIN object o ON o.iobjid = m.iobjid";

        internal const string ALL_LINKS =
            "SELECT " +
            " l.iobjid as iobjid, " +
            "l.sname as sname " +
            ",  o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "FROM object o, link l WHERE l.iobjid = o.iobjid";

        /// <summary>
        /// Source and destination object ids come back as stored. Unlike the two CSETS queries at
        /// the end, no changeset filter applies.
        /// </summary>
        internal const string ALL_LINK_REALIZATIONS =
            "SELECT " +
            " lr.iobjid as iobjid, " +
            "lr.fidlink as fidlink, " +
            "lr.fidsourceobject as fidsourceobject, " +
            "lr.fiddestinationobject as fiddestinationobject " +
            ", o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "FROM object o, linkrealization lr WHERE lr.iobjid = o.iobjid";

        /// <summary>
        /// Has no join to object, so rows carry no iobjid, timestamp, owner, ACL, comment or GUID.
        /// A merge row holds only its source and destination revisions, its type and its link
        /// realization.
        /// </summary>
        internal const string ALL_REVISION_MERGES =
            "SELECT " +
            "rm.fidsourcerevision as fidsourcerevision, " +
            "rm.fiddestinationrevision as fiddestinationrevision, " +
            "rm.itype as itype, " +
            "rm.fidlinkrealization as fidlinkrealization " +
            "FROM revisionmerge rm ";

        /// <summary>
        /// Same columns as MOVE_REALIZATIONS_IN_DATE_INTERVAL but without the timestamp filter.
        /// </summary>
        internal const string ALL_MOVE_REALIZATIONS =
            "SELECT " +
            " mr.iobjid as iobjid, " +
            "mr.fiditem as fiditem, " +
            "mr.fidsourcedirrev as fidsourcedirrev, " +
            "mr.ssourcecmpath as ssourcecmpath, " +
            " mr.fiddestinationdirrev as fiddestinationdirrev, " +
            "mr.sdestinationcmpath as sdestinationcmpath " +
            ", o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "FROM moverealization mr, object o WHERE mr.iobjid = o.iobjid";

        #endregion

        /// <summary>
        /// Matches link realizations whose destination is a changeset object on branch {0};
        /// LINK_REALIZATIONS_FROM_CSETS tests the source instead. Take a realization from changeset
        /// object A on branch 1 to changeset object B on branch 2: this query returns it for {0} =
        /// 2, and the FROM query returns it for {0} = 1.
        /// </summary>
        internal const string LINK_REALIZATIONS_TO_CSETS =
            "SELECT " +
            " lr.iobjid as iobjid, " +
            "lr.fidlink as fidlink, " +
            "lr.fidsourceobject as fidsourceobject, " +
            "lr.fiddestinationobject as fiddestinationobject " +
            ", o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "FROM object o, linkrealization lr, changeset cs WHERE lr.iobjid = o.iobjid " +
            "  AND cs.fidbranch = {0} AND cs.iobjid = lr.fiddestinationobject";

        /// <summary>
        /// Mirrors the query above but keys on lr.fidsourceobject. A realization whose source and
        /// destination are both on branch {0} is returned by both queries.
        /// </summary>
        internal const string LINK_REALIZATIONS_FROM_CSETS =
            "SELECT " +
            " lr.iobjid as iobjid, " +
            "lr.fidlink as fidlink, " +
            "lr.fidsourceobject as fidsourceobject, " +
            "lr.fiddestinationobject as fiddestinationobject " +
            ", o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            ", o.scomment as scomment " +
            ", o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow " +
            "FROM object o, linkrealization lr, changeset cs WHERE lr.iobjid = o.iobjid " +
            "  AND cs.fidbranch = {0} AND cs.iobjid = lr.fidsourceobject";
    }
}
