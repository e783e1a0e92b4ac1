/*
 * Holds SQL select-list fragments as string constants, each naming columns through a fixed table
 * alias and usually renaming them with AS so the result columns carry plain names. A caller
 * splices a fragment into a SELECT whose FROM and JOIN clauses must define the same aliases, for
 * example both r and o for REVISION_INFO_FIELDS. Most fragments begin and end with a space so they
 * can sit between keywords without extra padding. Fragments without a leading or trailing space,
 * or with one at an unusual place, are noted where they are declared.
 */
namespace Codice.CM.Data
{
    public class DQF
    {
        /// <summary>
        /// Needs a FROM clause that names the table rep. Each column is renamed to its bare name,
        /// so a reader sees iobjid rather than rep.iobjid. The extra space before rep.iguidhigh
        /// does not change the list.
        /// </summary>
        public const string ALL_REPOSITORY_FIELDS = " " +
            "rep.iobjid as iobjid, " +
            "rep.imoduleid as imoduleid, " +
            "rep.fidparentmodule as fidparentmodule, " +
            "rep.sname as sname, " +
            "rep.fidowner as fidowner, " +
            " rep.iguidhigh as iguidhigh, " +
            "rep.iguidlow as iguidlow" +
            " ";

        /// <summary>
        /// Eight columns under alias r. REVISION_INFO_FIELDS and
        /// REVISION_INFO_FIELDS_WITH_CSET_COMMENT repeat these columns as literal text rather than
        /// reusing this constant, so editing one list leaves the others unchanged.
        /// </summary>
        public const string ALL_REVISION_FIELDS = " " +
            "r.iobjid as iobjid, " +
            "r.isize as isize, " +
            "r.fiditem as fiditem, " +
            "r.fidparentrevision as fidparentrevision, " +
            "r.fidbranch as fidbranch, " +
            "r.shash as shash, " +
            "r.itype as itype, " +
            "r.fidchangeset as fidchangeset" +
            " ";

        /// <summary>
        /// Nine columns under alias ta, each renamed to its bare column name.
        /// </summary>
        public const string ALL_TRIGGERACTION_FIELDS = " " +
            "ta.iobjid as iobjid, " +
            "ta.iposition as iposition, " +
            "ta.sname as sname, " +
            "ta.itype as itype, " +
            "ta.isubtype as isubtype, " +
            " ta.spath as spath, " +
            "ta.sfilter as sfilter, " +
            "ta.fidowner as fidowner, " +
            "ta.fidacl as fidacl" +
            " ";

        /// <summary>
        /// The same two columns open ATTRIBUTE_INFO_FIELDS, which adds object columns from alias o.
        /// </summary>
        public const string ALL_ATTRIBUTE_FIELDS = " " +
            "a.iobjid as iobjid, " +
            "a.sname as sname" +
            " ";

        /// <summary>
        /// These five columns also open BRANCH_INFO_FIELDS. SYNC_BRANCH_INFO_FIELDS starts with
        /// only the first three.
        /// </summary>
        public const string ALL_BRANCH_FIELDS = " " +
            "b.iobjid as iobjid, " +
            "b.sname as sname, " +
            "b.fidparent as fidparent, " +
            "b.ssmart as ssmart, " +
            "b.ichangesetid as ichangesetid" +
            " ";

        /// <summary>
        /// Four columns under alias ar. ATTRIBUTEREALIZATION_INFO_FIELDS ends with the same four.
        /// </summary>
        public const string ALL_ATTRIBUTEREALIZATION_FIELDS = " " +
            "ar.iobjid as iobjid, " +
            "ar.fidattribute as fidattribute, " +
            "ar.fidsourceobject as fidsourceobject, " +
            "ar.svalue as svalue" +
            " ";

        public const string ALL_LINK_FIELDS = " " +
            "l.iobjid as iobjid, " +
            "l.sname as sname" +
            " ";

        /// <summary>
        /// LINK_REALIZATION_OBJECTS_FIELDS holds just the last two of these columns, with no iobjid
        /// or fidlink.
        /// </summary>
        public const string ALL_LINKREALIZATION_FIELDS = " " +
            "lr.iobjid as iobjid, " +
            "lr.fidlink as fidlink, " +
            "lr.fidsourceobject as fidsourceobject, " +
            "lr.fiddestinationobject as fiddestinationobject" +
            " ";

        /// <summary>
        /// Uses two aliases: r for the eight revision columns and o for dtimestamp, fidowner and
        /// fidacl. The query must therefore join both. The odd spacing around the commas does not
        /// alter the list.
        /// </summary>
        internal const string REVISION_INFO_FIELDS = " " +
            "r.iobjid as iobjid, " +
            "r.isize as isize, " +
            "r.fiditem as fiditem, " +
            "r.fidparentrevision as fidparentrevision, " +
            "r.fidbranch as fidbranch, " +
            "r.shash as shash, " +
            "r.itype as itype, " +
            "r.fidchangeset as fidchangeset , " +
            " o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl" +
            " ";

        public const string ALL_ITEM_FIELDS = " " +
            "i.iobjid as iobjid, " +
            "i.itype as itype" +
            " ";

        /// <summary>
        /// m.fidchangeset has no AS, so the result column takes the column's own name,
        /// fidchangeset.
        /// </summary>
        public const string ALL_MARKER_FIELDS = " " +
            "m.iobjid as iobjid, " +
            "m.sname as sname, " +
            "m.fidchangeset" +
            " ";

        /// <summary>
        /// Same as REVISION_INFO_FIELDS plus scomment from a third alias, o_cset. The query must
        /// therefore join a second object row besides o.
        /// </summary>
        internal const string REVISION_INFO_FIELDS_WITH_CSET_COMMENT = " " +
            "r.iobjid as iobjid, " +
            "r.isize as isize, " +
            "r.fiditem as fiditem, " +
            "r.fidparentrevision as fidparentrevision, " +
            "r.fidbranch as fidbranch, " +
            "r.shash as shash, " +
            "r.itype as itype, " +
            "r.fidchangeset as fidchangeset , " +
            " o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl , " +
            "o_cset.scomment as scomment" +
            " ";

        /// <summary>
        /// Object columns under o come first, then the six columns of ALL_CHANGESET_FIELDS under
        /// cs. Only cs supplies iobjid, so the row has a single iobjid even though o is joined.
        /// </summary>
        internal const string CHANGESET_INFO_FIELDS = " " +
            "o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl , " +
            "o.scomment as scomment , " +
            " o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow , " +
            " cs.iobjid as iobjid, " +
            "cs.ichangesetid as ichangesetid, " +
            "cs.fidbranch as fidbranch, " +
            "cs.iparentid as iparentid, " +
            "cs.scomplete as scomplete, " +
            "cs.fidrootrevision as fidrootrevision" +
            " ";

        /// <summary>
        /// m.fidchangeset carries no alias here either. The o columns match INFO_OBJECT_FIELDS.
        /// </summary>
        internal const string MARKER_INFO_FIELDS = " " +
            "m.iobjid as iobjid, " +
            "m.sname as sname, " +
            "m.fidchangeset , " +
            " o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl , " +
            "o.scomment as scomment" +
            " ";

        /// <summary>
        /// Ends with no trailing space, so the caller must add whitespace before the next keyword.
        /// iguidhigh and iguidlow keep their column names because they have no AS.
        /// </summary>
        public const string REPLICATIONSOURCE_INFO_FIELDS = " " +
            "rs.iobjid as iobjid, " +
            "rs.sserver as sserver, " +
            "rs.srepository as srepository, " +
            "rs.iguidhigh, " +
            "rs.iguidlow";

        internal const string ATTRIBUTE_INFO_FIELDS = " " +
            "a.iobjid as iobjid, " +
            "a.sname as sname , " +
            " o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl , " +
            "o.scomment as scomment , " +
            " o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow" +
            " ";

        /// <summary>
        /// Eleven columns: the five from ALL_BRANCH_FIELDS under b, then six under o, including the
        /// guid pair.
        /// </summary>
        internal const string BRANCH_INFO_FIELDS = " " +
            "b.iobjid as iobjid, " +
            "b.sname as sname, " +
            "b.fidparent as fidparent, " +
            "b.ssmart as ssmart, " +
            "b.ichangesetid as ichangesetid , " +
            " o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl , " +
            "o.scomment as scomment , " +
            " o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow" +
            " ";

        /// <summary>
        /// Unlike most fragments, this one starts without a space, so the text in front of it must
        /// already end in whitespace.
        /// </summary>
        public const string ALL_REVISION_MERGE_FIELDS =
            "rm.fidsourcerevision as fidsourcerevision, " +
            "rm.fiddestinationrevision as fiddestinationrevision, " +
            "rm.itype as itype, " +
            "rm.fidlinkrealization as fidlinkrealization" +
            " ";

        /// <summary>
        /// Ends right after dmodified with no trailing space.
        /// </summary>
        public const string ALL_REVIEW_FIELDS = " " +
            "rv.iobjid as iobjid, " +
            "rv.stitle as stitle, " +
            "rv.fidtarget as fidtarget, " +
            "rv.itargettype as itargettype, " +
            "rv.istatus as istatus, " +
            "rv.dmodified as dmodified";

        public const string ALL_REVIEW_COMMENT_FIELDS = " " +
            "rvc.iobjid as iobjid, " +
            "rvc.fidreview as fidreview, " +
            "rvc.fidrevision as fidrevision, " +
            "rvc.slocationspec as slocationspec" +
            " ";

        /// <summary>
        /// Extends ALL_REVIEW_COMMENT_FIELDS with four more columns of the same alias, rvc.
        /// </summary>
        public const string ALL_CODE_REVIEW_COMMENT_FIELDS = " " +
            "rvc.iobjid as iobjid, " +
            "rvc.fidreview as fidreview, " +
            "rvc.fidrevision as fidrevision, " +
            "rvc.slocationspec as slocationspec, " +
            "rvc.itype as itype, " +
            "rvc.fidparentcomment as fidparentcomment, " +
            "rvc.fidchangeset as fidchangeset, " +
            "rvc.fidappliedinchangeset as fidappliedinchangeset" +
            " ";

        /// <summary>
        /// Seven columns, all from alias o. The list includes o.iobjid, o.sname and o.itype, which
        /// the INFO fragments leave out.
        /// </summary>
        public const string REP_OBJECT_FIELDS = " " +
            "o.iobjid as iobjid, " +
            "o.scomment as scomment, " +
            "o.sname as sname, " +
            "o.dtimestamp as dtimestamp, " +
            "o.itype as itype, " +
            "o.fidacl as fidacl, " +
            "o.fidowner as fidowner" +
            " ";

        public const string ALL_CHANGESET_FIELDS = " " +
            "cs.iobjid as iobjid, " +
            "cs.ichangesetid as ichangesetid, " +
            "cs.fidbranch as fidbranch, " +
            "cs.iparentid as iparentid, " +
            "cs.scomplete as scomplete, " +
            "cs.fidrootrevision as fidrootrevision" +
            " ";

        public const string ALL_MOVEREALIZATIONS_FIELDS = " " +
            "mr.iobjid as iobjid, " +
            "mr.fiditem as fiditem, " +
            "mr.fidsourcedirrev as fidsourcedirrev, " +
            "mr.ssourcecmpath as ssourcecmpath, " +
            " mr.fiddestinationdirrev as fiddestinationdirrev, " +
            "mr.sdestinationcmpath as sdestinationcmpath" +
            " ";

        internal const string LINK_INFO_FIELDS = " " +
            "l.iobjid as iobjid, " +
            "l.sname as sname , " +
            " o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl , " +
            "o.scomment as scomment" +
            " ";

        /// <summary>
        /// Has no fidacl, unlike the other branch lists, and ends at o.scomment without a trailing
        /// space.
        /// </summary>
        internal const string SYNC_BRANCH_INFO_FIELDS = " " +
            "b.iobjid as iobjid, " +
            "b.sname as sname, " +
            "b.fidparent as fidparent, " +
            " o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.scomment as scomment";

        /// <summary>
        /// Has no leading comma. When it follows another list, the caller must put the comma
        /// between them.
        /// </summary>
        internal const string INFO_OBJECT_FIELDS = " " +
            "o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl , " +
            "o.scomment as scomment" +
            " ";

        /// <summary>
        /// Needs three aliases: o, lr and l. l.sname is the only column taken from l.
        /// </summary>
        internal const string ALL_LINKREALIZATION_INFO_FIELDS = " " +
            "o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl , " +
            "o.scomment as scomment , " +
            " o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow , " +
            " lr.iobjid as iobjid, " +
            "lr.fidlink as fidlink, " +
            "lr.fidsourceobject as fidsourceobject, " +
            "lr.fiddestinationobject as fiddestinationobject , " +
            "l.sname as sname" +
            " ";

        public const string ALL_SEC_PATH_FIELDS = " " +
            "sp.iobjid as iobjid, " +
            "sp.spath as spath, " +
            "sp.stag as stag" +
            " ";

        public const string ALL_SEC_PATH_BRANCH_FIELDS = " " +
            "spb.ibranchentryid as ibranchentryid, " +
            "spb.fidsecuredpath as fidsecuredpath, " +
            "spb.fidbranch as fidbranch" +
            " ";

        /// <summary>
        /// Six columns of alias d, ending without a trailing space.
        /// </summary>
        public const string REVISIONDATA_FIELDS_WITHOUT_DATA = " " +
            "d.iobjid as iobjid, " +
            "d.icompression as icompression, " +
            "d.isegment as isegment, " +
            " d.fidobject as fidobject, " +
            "d.slast as slast, " +
            "d.itype as itype";

        internal const string INFO_OBJECT_OWNER_TIMESTAMP = " " +
            "o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner";

        internal const string INFO_OBJECT_FIELDS_NO_COMMENT = " " +
            "o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            " o.fidacl as fidacl ";

        /// <summary>
        /// Starts without a leading space, as ALL_REVISION_MERGE_FIELDS does.
        /// </summary>
        internal const string LINK_REALIZATION_OBJECTS_FIELDS =
            "lr.fidsourceobject as fidsourceobject, " +
            "lr.fiddestinationobject as fiddestinationobject" +
            " ";

        /// <summary>
        /// No column carries AS, so the result names are the plain column names. The fragment ends
        /// with two spaces.
        /// </summary>
        internal const string ALL_WORKSPACE_FIELDS = " " +
            "w.iobjid, " +
            "w.sname, " +
            "w.bselector, " +
            "w.bselectordata, " +
            "w.iselectortype, " +
            "w.sclientmachine, " +
            "w.sclientpath, " +
            "w.fidowner, " +
            "w.fidacl " +
            "  ";

        /// <summary>
        /// Like ALL_WORKSPACE_FIELDS, it uses no AS clauses.
        /// </summary>
        internal const string ALL_CHILDRENITEM_FIELDS = " " +
            "ci.iobjid, " +
            "ci.fiditem, " +
            "ci.fidrevision, " +
            "ci.sname, " +
            "ci.fitemfsprotection" +
            " ";

        /// <summary>
        /// Starts with a comma so it can be appended straight after another list. r.fiditem is
        /// renamed fidrevisionitem so it stays distinct from any other fiddem-free fiditem column
        /// in the same row.
        /// </summary>
        internal const string REVISION_ITEMID_FIELD = " ,r.fiditem as fidrevisionitem ";

        internal const string GUID_OBJECT_FIELDS = " " +
            "o.iguidhigh as iguidhigh, " +
            "o.iguidlow as iguidlow" +
            " ";

        /// <summary>
        /// Has no comma at either end, so the caller supplies one when joining it to other columns.
        /// </summary>
        internal const string ACLID_OBJECT_FIELD = " o.fidacl as fidacl ";

        /// <summary>
        /// rl.iobjid becomes logiobjid so it does not collide with rs.iobjid, which keeps the name
        /// iobjid. The rs part repeats REPLICATIONSOURCE_INFO_FIELDS, and the fragment has no
        /// trailing space.
        /// </summary>
        internal const string REPLICATIONLOG_INFO_FIELDS = " " +
            "rl.iobjid as logiobjid, " +
            "rl.dtimestamp as dtimestamp, " +
            " rl.fidowner as fidowner, " +
            "rl.spackage as spackage, " +
            " rs.iobjid as iobjid, " +
            "rs.sserver as sserver, " +
            "rs.srepository as srepository, " +
            "rs.iguidhigh, " +
            "rs.iguidlow";

        /// <summary>
        /// a.sname has no AS. The lone " " piece only adds padding.
        /// </summary>
        internal const string ATTRIBUTEREALIZATION_INFO_FIELDS = " " +
            "o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner, " +
            "o.scomment as scomment, " +
            "a.sname, " +
            " " +
            "ar.iobjid as iobjid, " +
            "ar.fidattribute as fidattribute, " +
            "ar.fidsourceobject as fidsourceobject, " +
            "ar.svalue as svalue ";

        /// <summary>
        /// Two object aliases, bro and cso, each supply a guid pair. Each pair gets its own prefix
        /// (ibr, ics) so the row has four distinct names.
        /// </summary>
        internal const string BRANCH_HEAD_FIELDS = " " +
            "bro.iguidhigh as ibrguidhigh, " +
            "bro.iguidlow as ibrguidlow, " +
            " " +
            "cso.iguidhigh as icsguidhigh, " +
            "cso.iguidlow as icsguidlow" +
            " ";

        /// <summary>
        /// Same as ALL_REVISION_MERGE_FIELDS plus fiddestinationchangeset, again with no leading
        /// space.
        /// </summary>
        internal const string ALL_REVISION_MERGE_DATA_FIELDS =
            "rm.fidsourcerevision as fidsourcerevision, " +
            "rm.fiddestinationrevision as fiddestinationrevision, " +
            "rm.itype as itype, " +
            "rm.fidlinkrealization as fidlinkrealization , " +
            "rm.fiddestinationchangeset as fiddestinationchangeset" +
            " ";

        /// <summary>
        /// The private constructor blocks instantiation, so the constants are read through the type
        /// name.
        /// </summary>
        private DQF()
        {
        }
    }
}
