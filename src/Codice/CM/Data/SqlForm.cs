/*
 * Translates one Query into a parameterized SQL SELECT statement and its parameter list. The
 * constructor builds the select list and FROM clause as editable builders for the query's object
 * type. It then passes itself to Conditions.ToSqlString to produce the WHERE clause. Each
 * predicate resolved through ResolvePredicateToSqlForm tries object-independent fields first, then
 * the fields of the object type. Resolving can append joins to the FROM builder (one per join
 * kind, tracked by a JoinManager), rewrite the select list, and add SqlParam entries named from a
 * running count. Numbered aliases from mJoinId keep added table references apart.
 */
using System;
using System.Data.Common;
using System.Text;
using System.Collections.Generic;
using Codice.CM.Common;

namespace Codice.CM.Data
{
  /// <summary>
  /// Each instance handles exactly one Query: everything is built in the constructor, and the
  /// joins, aliases, DISTINCT flag and parameters it accumulates all belong to that single
  /// statement.
  /// </summary>
  internal class SqlForm : IQueryProvider
  {
    /// <summary>
    /// Constructs an SqlForm given a Query
    /// </summary>
    /// <param name="q">Query</param>
    internal SqlForm( Query q, char paramPrefix, EscapeString escape )
    {
      // The query is stored first because GetSelectString and GetFromString switch on its
      // ObjectType; the escaper, prefix, parameter list, alias counter and join manager are all
      // set before BuildQuery, which uses them while resolving predicates.
      mQuery = q;
      mParamPrefix = paramPrefix;
      mEscaper = escape;
      mSelect = GetSelectString();
      mFrom = GetFromString();
      mSqlParams = new List<SqlParam>();
      // Alias numbering starts at zero for each statement, so the first resolved predicate gets
      // aliases such as s0 and o0.
      mJoinId = 0;
      mJoinMgr = new JoinManager();
      // BuildQuery runs last so the finished text, including any joins or select rewrites made
      // while resolving conditions, is kept in mStrQuery for the Query property.
      mStrQuery = BuildQuery();
    }

    /// <summary>
    /// Builds the query 
    /// </summary>
    /// <returns>the string of the query</returns>
    String BuildQuery()
    {
      // The list starts empty here, so parameter names, which embed the list's count, begin at p0
      // and match the entries later returned by SqlParams.
      mSqlParams = new List<SqlParam>();
      if ( mQuery.Conditions == null )
      {
        // Revision queries exclude rows with fidbranch -1 by default; those are the rows the
        // RevisionShelve predicate asks for.
        if ( mQuery.ObjectType != EnumQueryObjectType.Revision )
          return string.Format( "{0}{1}",
            mSelect.ToString(), mFrom.ToString() );
        else
          return string.Format( "{0}{1} WHERE r.fidbranch != -1",
            mSelect.ToString(), mFrom.ToString() );
      }

      // ToSqlString receives this instance as the provider; select and FROM are read only after it
      // returns, so joins appended to mFrom and select changes such as DISTINCT made during
      // resolution end up in the statement.
      string strConds = mQuery.Conditions.ToSqlString( this );

      // The default revision filter is added only when no condition already mentions r.fidbranch.
      // For example, with '@' as prefix and '=' as operator a RevisionChangeset condition yields
      // '(r.fidchangeset = @p0r_fidchangeset AND r.fidbranch != -1)', so nothing is appended, and
      // a RevisionShelve condition's 'r.fidbranch = -1' is not contradicted by a second filter.
      if (
        mQuery.ObjectType == EnumQueryObjectType.Revision &&
        !strConds.Contains( "r.fidbranch" ) )
      {
        strConds += " AND r.fidbranch != -1";
      }

      return string.Format( "{0}{1} WHERE {2}",
          mSelect.ToString(), mFrom.ToString(), strConds );
    }

    /// <summary>
    /// Gets a basic select from object and the specific one for the query type
    /// </summary>
    /// <returns>the string builder with the select translated</returns>
    StringBuilder GetSelectString()
    {
      // The basic list covers the object columns; the GUID variant adds o.iguidhigh and
      // o.iguidlow, the same pair the Guid predicate compares against.
      string strBasicSelect =
        "SELECT o.iobjid, o.dtimestamp, o.fidowner, o.scomment, o.fidacl ";
      string strGuidSelect =
        "SELECT o.iobjid, o.dtimestamp, o.fidowner, o.scomment, o.fidacl, " +
        "o.iguidhigh, o.iguidlow ";

      string strSelect = null;
      // Each object type adds the columns of its own table alias, which must match the alias
      // GetFromString joins for that type: r for revision, cs for changeset and shelve, mvr for
      // both move kinds, and so on.
      switch ( mQuery.ObjectType )
      {
        case EnumQueryObjectType.Revision:
          strSelect = string.Format( "{0}, r.*", strBasicSelect );
          break;
        case EnumQueryObjectType.Marker:
          // Markers also read c.fidbranch from the changeset joined in GetFromString, the column
          // the MarkerBranch predicate filters on.
          strSelect = string.Format( "{0}, m.*, c.fidbranch", strGuidSelect );
          break;
        case EnumQueryObjectType.Branch:
          strSelect = string.Format( "{0}, b.*", strGuidSelect );
          break;
        case EnumQueryObjectType.AttributeEntity:
          strSelect = string.Format( "{0}, a.*", strGuidSelect );
          break;
        case EnumQueryObjectType.LinkEntity:
          strSelect = string.Format( "{0}, l.*", strGuidSelect );
          break;
        case EnumQueryObjectType.Changeset:
        case EnumQueryObjectType.Shelve:
          strSelect = string.Format( "{0}, cs.*", strGuidSelect );
          break;
        case EnumQueryObjectType.User:
          // User rows come from the seid table alone, so no object columns are selected.
          strSelect = "SELECT s.*";
          break;
        case EnumQueryObjectType.Link:
        case EnumQueryObjectType.Merge:
          // Link and Merge both select the realization columns plus the link's name from the
          // joined link table.
          strSelect = string.Format( "{0}, lr.*, l.sname", strBasicSelect );
          break;
        case EnumQueryObjectType.Attribute:
          strSelect = string.Format( "{0}, ar.*, a.sname", strBasicSelect );
          break;
        case EnumQueryObjectType.RemovedRealization:
          strSelect = string.Format( "{0}, mvr.*", strBasicSelect );
          break;
        case EnumQueryObjectType.MoveRealization:
          strSelect = string.Format( "{0}, mvr.*", strBasicSelect );
          break;
        case EnumQueryObjectType.ReplicationSource:
          // Replication sources are read without the object table, so only source columns are
          // listed.
          strSelect = 
            "SELECT  rs.iobjid as iobjid, rs.sserver as sserver, rs.srepository as srepository, rs.iguidhigh, rs.iguidlow";
          break;
        case EnumQueryObjectType.ReplicationLog:
           // The log's own id is renamed logiobjid so that iobjid in each result row is the
           // replication source's id, as in the ReplicationSource select.
           strSelect = 
			      "SELECT  rl.iobjid as logiobjid, rl.dtimestamp as dtimestamp,  rl.fidowner as fidowner, rl.spackage as spackage," +
            "  rs.iobjid as iobjid, rs.sserver as sserver, rs.srepository as srepository, rs.iguidhigh, rs.iguidlow";
          break;
        case EnumQueryObjectType.Review:
          strSelect = string.Format( "{0}, rvw.*", strBasicSelect );
          break;
        case EnumQueryObjectType.ReviewComment:
          strSelect = string.Format( "{0}, rvc.*", strBasicSelect );
          break;
        case EnumQueryObjectType.ChangeReviewComment:
          // ChangeReviewComment reads the same reviewcomment table as ReviewComment but with the
          // GUID column list.
          strSelect = string.Format( "{0}, rvc.*", strGuidSelect );
          break;
        case EnumQueryObjectType.SecuredPath:
          strSelect = string.Format( "{0}, {1}", strBasicSelect, " sp.iobjid as iobjid, sp.spath as spath, sp.stag as stag " );
          break;
      }
      // A StringBuilder is returned because later steps edit the select in place:
      // DoSelectWithDistinct adds DISTINCT and the return-parent predicates swap aliases.
      return new StringBuilder( strSelect );
    }

    /// <summary>
    /// Gets a basic from (object and from classified tables) and the specific one for the query type
    /// </summary>
    /// <returns>the string builder with the from translated</returns>
    StringBuilder GetFromString()
    {
      // The template joins object o to the type's table on iobjid; {0} is the table and {1} its
      // alias. Example: Revision yields ' FROM object o INNER JOIN revision r ON
      // o.iobjid=r.iobjid'.
      string strBasicFrom =
        " FROM object o INNER JOIN {0} {1} ON o.iobjid={1}.iobjid";

      string strFrom = null;

      switch ( mQuery.ObjectType )
      {
        case EnumQueryObjectType.Revision:
          strFrom = string.Format( strBasicFrom, "revision", "r" );
          break;
        case EnumQueryObjectType.Marker:
          strFrom = string.Format( strBasicFrom, "marker", "m" ) +
                  " INNER JOIN changeset c ON m.fidchangeset = c.ichangesetid";
          break;
        case EnumQueryObjectType.Branch:
          strFrom = string.Format( strBasicFrom, "branch", "b" ) +
                    " INNER JOIN changeset bc ON b.ichangesetid=bc.ichangesetid AND bc.scomplete='T'";
          break;
        case EnumQueryObjectType.AttributeEntity:
          strFrom = string.Format( strBasicFrom, "attribute", "a" );
          break;
        case EnumQueryObjectType.LinkEntity:
          strFrom = string.Format( strBasicFrom, "link", "l" );
          break;
        case EnumQueryObjectType.Changeset:
          strFrom = string.Format( strBasicFrom, "changeset", "cs" ) +
            " AND cs.scomplete = 'T' AND cs.fidbranch <> -1 ";
          break;
        case EnumQueryObjectType.Shelve:
          strFrom = string.Format( strBasicFrom, "changeset", "cs" ) +
            " AND cs.scomplete = 'T' AND cs.fidbranch = -1 ";
          break;
        case EnumQueryObjectType.User:
          strFrom = " FROM seid s";
          break;
        case EnumQueryObjectType.Link:
          strFrom = string.Format( strBasicFrom, "linkrealization", "lr" ) +
                    " INNER JOIN link l ON lr.fidlink = l.iobjid";
          break;
        case EnumQueryObjectType.Merge:
          // Merge is Link limited to the listed link names, applied in the ON clause so other
          // realizations are dropped by the inner join.
          strFrom = string.Format( strBasicFrom, "linkrealization", "lr" ) +
                    " INNER JOIN link l ON lr.fidlink = l.iobjid AND l.sname IN ('merge','cherrypick','intervalcherrypick','cherrypicksubtractive','intervalcherrypicksubtractive')";
          break;
        case EnumQueryObjectType.Attribute:
          strFrom = string.Format( strBasicFrom, "attributerealizations", "ar" ) +
                    " INNER JOIN  attribute a ON ar.fidattribute = a.iobjid";
          break;
        case EnumQueryObjectType.RemovedRealization:
          // Removed and moved realizations share moverealization and differ only by whether
          // fiddestinationdirrev is -1.
          strFrom = string.Format( strBasicFrom, "moverealization", "mvr" ) +
                    " AND mvr.fiddestinationdirrev = -1";
          break;
        case EnumQueryObjectType.MoveRealization:
          strFrom = string.Format( strBasicFrom, "moverealization", "mvr" ) +
                    " AND mvr.fiddestinationdirrev != -1";
          break;
        case EnumQueryObjectType.ReplicationSource:
          strFrom = " FROM replicationsource rs";
          break;
        case EnumQueryObjectType.ReplicationLog:
          // Each log is joined to its source, so one source appears once per log it has.
          strFrom = " FROM replicationsource rs INNER JOIN replicationlog rl ON rl.fidreplicationsource = rs.iobjid";
          break;
        case EnumQueryObjectType.Review:
          strFrom = string.Format( strBasicFrom, "review", "rvw" );
          break;
        case EnumQueryObjectType.ReviewComment:
        case EnumQueryObjectType.ChangeReviewComment:
          strFrom = string.Format( strBasicFrom, "reviewcomment", "rvc" );
          break;
        case EnumQueryObjectType.SecuredPath:
          strFrom = string.Format( strBasicFrom, "securedpath", "sp" );
          break;
      }

      // Returned as a builder so joins can be appended while predicates are resolved.
      return new StringBuilder( strFrom );
    }

    /// <summary>
    /// Adds DISTINCT for predicates whose joins can return a row more than once; the flag stops a
    /// second call from turning the select into 'SELECT DISTINCT DISTINCT'.
    /// </summary>
    void DoSelectWithDistinct()
    {
      if ( bIsDistinct )
        return;

      // Each select string from GetSelectString holds the word SELECT once, so one keyword is
      // changed.
      mSelect.Replace( "SELECT", "SELECT DISTINCT" );

      bIsDistinct = true;
    }

    /// <summary>
    /// Resolves one predicate: object-independent fields first, then the fields of the query's
    /// object type. Unknown fields give null, except for reviews, review comments and secured
    /// paths, whose resolvers return an empty string. Predicates that act only through FROM, such
    /// as ChangesetOnlyWithRevisions or RevisionReturnParent, also return null.
    /// </summary>
    public string ResolvePredicateToSqlForm( Predicate predicate )
    {
      string strResolution = null;

      // DoCommonPredicateResolution takes an alias number on every call, even when it does not
      // know the field, so alias numbers in the SQL can skip values.
      strResolution = DoCommonPredicateResolution( predicate );
      if ( strResolution != null )
        return strResolution;

      switch ( mQuery.ObjectType )
      {
        case EnumQueryObjectType.Revision:
          strResolution = DoRevisionPredicateResolution( predicate );
          break;
        case EnumQueryObjectType.Marker:
          strResolution = DoMarkerPredicateResolution( predicate );
          break;
        case EnumQueryObjectType.Branch:
          strResolution = DoBranchPredicateResolution( predicate );
          break;
        case EnumQueryObjectType.AttributeEntity:
          strResolution = DoAttributeEntityPredicateResolution( predicate );
          break;
        case EnumQueryObjectType.LinkEntity:
          strResolution = DoLinkEntityPredicateResolution( predicate );
          break;
        case EnumQueryObjectType.User:
          strResolution = DoUserPredicateResolution( predicate );
          break;
        case EnumQueryObjectType.Link:
          strResolution = DoLinkPredicateResolution( predicate );
          break;
        case EnumQueryObjectType.Merge:
          strResolution = DoMergePredicateResolution( predicate );
          break;
        case EnumQueryObjectType.Changeset:
          strResolution = DoChangesetPredicateResolution( predicate );
          break;
        case EnumQueryObjectType.Shelve:
          strResolution = DoShelvePredicateResolution( predicate );
          break;
        case EnumQueryObjectType.Attribute:
          strResolution = DoAttributePredicateResolution( predicate );
          break;
        case EnumQueryObjectType.RemovedRealization:
          strResolution = DoRemovedRealizationPredicateResolution( predicate );
          break;
        case EnumQueryObjectType.MoveRealization:
          strResolution = DoMoveRealizationPredicateResolution( predicate );
          break;
        case EnumQueryObjectType.ReplicationSource:
          strResolution = DoReplicationSourcePredicateResolution( predicate );
          break;
        case EnumQueryObjectType.ReplicationLog:
          strResolution = DoReplicationLogPredicateResolution( predicate );
          break;
        case EnumQueryObjectType.Review:
          strResolution = DoReviewPredicateResolution( predicate );
          break;
        case EnumQueryObjectType.ReviewComment:
        case EnumQueryObjectType.ChangeReviewComment:
          strResolution = DoReviewCommentPredicateResolution( predicate );
          break;
        case EnumQueryObjectType.SecuredPath:
          strResolution = DoSecuredPathPredicateResolution( predicate );
          break;
      }

      return strResolution;
    }

    string DoCommonPredicateResolution( Predicate pred )
    {
      // One number per call gives each alias built here the same suffix: when mJoinId is 3 the
      // aliases are s3, o3, ar3, rl3, rs3 and r3. The digits keep them apart from the fixed
      // aliases o, r, cs and the rest.
      int iId = mJoinId++;
      string strSeidAlias = "s" + iId;
      string strObjAlias = "o" + iId;
      string strAttrAlias = "ar" + iId;
      string strReplLogAlias = "rl" + iId;
      string strReplSourceAlias = "rs" + iId;
      string strRevAlias = "r" + iId;

      string strRes = null;

      switch ( pred.FieldType )
      {
        case EnumQueryAttributeType.Id:
          strRes = GetOperatorForm( pred, "o.iobjid" );
          break;
        case EnumQueryAttributeType.Comment:
          strRes = GetOperatorForm( pred, "o.scomment" );
          break;
        case EnumQueryAttributeType.Date:
          strRes = GetOperatorForm( pred, "o.dtimestamp" );
          break;
        case EnumQueryAttributeType.Guid:
          long lhigh;
          long llow;
          // The GUID text is split into two longs and compared as two predicates, the high part
          // against o.iguidhigh and the low part against o.iguidlow. With '@' and no earlier
          // parameters the names are @p0o_iguidhigh and @p1o_iguidlow. Text that is not a GUID
          // makes the Guid constructor throw FormatException.
          Guid idObj = new Guid( ( string )pred.Object1.SolvedValue );
          GUIDStorer.GuidToLongs( idObj, out lhigh, out llow );
          pred.Object1.SolvedValue = lhigh;
          string strGuidHighPred = GetOperatorForm( pred, "o.iguidhigh" );
          // Object1 is overwritten, so after this case the predicate holds the low part; being a
          // long, it is not passed through the string escaper.
          pred.Object1.SolvedValue = llow;
          string strGuidLowPred = GetOperatorForm( pred, "o.iguidlow" );
          strRes = string.Format( "{0} AND {1}", strGuidHighPred, strGuidLowPred );
          break;
        case EnumQueryAttributeType.Owner:
          // Owner compares the owner's seid code; ParentResolvedPredicate wraps the result in
          // parentheses and clears the negation and parenting flags, since a negated owner is
          // already written as NOT IN.
          strRes = ParentResolvedPredicate( pred,
            BuildJoinWithSeidTable( pred, "o", "object", strObjAlias,
            strSeidAlias, "fidowner" ) );
          break;
        case EnumQueryAttributeType.AttributeTypeCommon:
          // Type and value predicates use the same join kind, so within one query both filter the
          // same attributerealizations row, tying an attribute type to its value.
          strRes = ParentResolvedPredicate( pred,
            BuildJoinWithAttributeTable( pred, "o", "object", strObjAlias,
            strAttrAlias, "fidattribute" ) );
          break;
        case EnumQueryAttributeType.AttributeValueCommon:
          strRes = ParentResolvedPredicate( pred,
            BuildJoinWithAttributeTable( pred, "o", "object", strObjAlias,
            strAttrAlias, "svalue" ) );
          break;
        case EnumQueryAttributeType.ObjReplicationSourceServer:
          // Server, repository and source id all go from the object through its replication log to
          // the source, sharing the log and source joins.
          strRes = ParentResolvedPredicate( pred,
            BuildJoinWithReplicationTable( pred, "o", "object", strObjAlias,
            strReplLogAlias, strReplSourceAlias, "sserver" ) );
          break;
        case EnumQueryAttributeType.ObjReplicationSourceRepository:
          strRes = ParentResolvedPredicate( pred,
            BuildJoinWithReplicationTable( pred, "o", "object", strObjAlias,
            strReplLogAlias, strReplSourceAlias, "srepository" ) );
          break;
        case EnumQueryAttributeType.ObjReplicationSourceId:
          strRes = ParentResolvedPredicate( pred,
            BuildJoinWithReplicationTable( pred, "o", "object", strObjAlias,
            strReplLogAlias, strReplSourceAlias, "iobjid" ) );
          break;
        case EnumQueryAttributeType.ObjReplicationLogId:
          // The log id is a column of object itself, so no join is needed.
          strRes = GetOperatorForm( pred, "o.fidreplicationlog" );
          break;
        case EnumQueryAttributeType.ObjReplicationSourceDate:
          // The date is the log's timestamp, so only the log is joined; it shares the log join
          // kind with the source predicates above.
          strRes = ParentResolvedPredicate( pred,
            BuildJoinWithReplicationLogTable( pred, "o", "object", strObjAlias,
            strReplLogAlias, "dtimestamp" ) );
          break;
        case EnumQueryAttributeType.BranchItem:
          // Branch items join revisions whose fidbranch is branch b, so a branch with several
          // matching revisions would appear once per revision; DISTINCT removes the repeats.
          strRes = ParentResolvedPredicate( pred,
            BuildJoinWithRevisionTable( pred, "b", "branch", 
            strObjAlias, strRevAlias, "iobjid" ) );
          DoSelectWithDistinct();
          break;
        case EnumQueryAttributeType.BranchChangesets:
          // Compares the timestamp of the object row of the branch's changeset bc, the alias
          // joined for branches in GetFromString.
          strRes = ParentResolvedPredicate( pred,
            BuildBranchChangesetsJoin( pred,
            strObjAlias, "dtimestamp" ) );
          DoSelectWithDistinct();
          break;
      }

      return strRes;
    }
    
    /// <summary>
    /// The INNER and LEFT wrappers differ only in the join keyword they pass on.
    /// </summary>
    void InnerJoinWithTableIfItsNecessary(
      EnumJoinTable type, string name, ref string alias, string joinCondition )
    {
      JoinWithTableIfItsNecessary(
        type, "INNER", name, ref alias, joinCondition );
    }

    void LeftJoinWithTableIfItsNecessary(
      EnumJoinTable type, string name, ref string alias, string joinCondition )
    {
      JoinWithTableIfItsNecessary(
        type, "LEFT", name, ref alias, joinCondition );
    }

    /// <summary>
    /// Adds a join once per EnumJoinTable kind. The first request appends it to mFrom and records
    /// its alias. Later requests of the same kind append nothing and get the recorded alias back
    /// through ref, so the caller's predicate names the table already joined and its own
    /// joinCondition is dropped. Example: two non-negated owner predicates both compare s3.scode if
    /// s3 was the first seid alias.
    /// </summary>
    void JoinWithTableIfItsNecessary(EnumJoinTable type, string joinClause,
      string name, ref string alias, string joinCondition )
    {
      JoinInfo joinInfo = mJoinMgr.GetJoin( type );

      if ( joinInfo == null )
      {
        // name can be a parenthesized subquery as well as a table name, as
        // ChangesetOnlyWithRevisions uses it.
        mFrom.AppendFormat( " {0} JOIN {1} {2} ON {3}",
          joinClause, name, alias, joinCondition );
        mJoinMgr.AddJoin( type, alias );
      }
      else
        alias = joinInfo.TableAlias;
    }

    /// <summary>
    /// Matches the seid code of the user referenced by seidField of mainAlias. Non-negated, it
    /// joins seid once and compares its scode. Negated, it builds a standalone NOT IN subquery from
    /// tableAlias and seidAlias and adds no join; for the common owner with mJoinId 3 it reads
    /// 'o.iobjid NOT IN (SELECT o3.iobjid FROM object o3, seid s3 WHERE o3.fidowner = s3.iseidid
    /// AND s3.scode ...)'.
    /// </summary>
    string BuildJoinWithSeidTable(
      Predicate pred, string mainAlias, string tableName, string tableAlias,
      string seidAlias, string seidField )
    {
      string strRes = string.Empty;

      if ( !pred.IsNegated )
      {
        // The condition names the caller's fresh alias; it only takes effect when this is the
        // first seid join, which is also when that alias enters FROM.
        string strCond = string.Format(
          "{0}.{2}={1}.iseidid", mainAlias, seidAlias, seidField );
        InnerJoinWithTableIfItsNecessary( EnumJoinTable.enSeid, "seid", ref seidAlias, strCond );
        strRes = GetOperatorForm( pred, string.Format( "{0}.scode", seidAlias ) );
      }
      else // not eq / not like
      {
        string strSqlForm = GetOperatorForm( pred, string.Format( "{0}.scode", seidAlias ) );
        strRes = string.Format(
          "{0}.iobjid NOT IN (" +
          "SELECT {1}.iobjid FROM {2} {1}, seid {3} WHERE {1}.{5} = {3}.iseidid AND {4})",
          mainAlias, tableAlias, tableName, seidAlias, strSqlForm, seidField );
      }

      return strRes;
    }

    string BuildJoinWithRevisionTable( 
      Predicate pred, string mainAlias, string tableName, string tableAlias,
      string revAlias, string revField )
    {
      string strRes = string.Empty;

      if ( !pred.IsNegated )
      {
        string strCond = string.Format(
          "{0}.{2}={1}.fidbranch", mainAlias, revAlias, revField );
        InnerJoinWithTableIfItsNecessary(
          EnumJoinTable.enRevision, "revision", ref revAlias, strCond );
        strRes = GetOperatorForm( pred, string.Format( "{0}.fiditem", revAlias ) );
      }
      else // not eq / not like
      {
        string strSqlForm = GetOperatorForm( pred, string.Format( "{0}.fiditem", revAlias ) );
        strRes = string.Format(
          "{0}.iobjid NOT IN (" +
          "SELECT {1}.iobjid FROM {2} {1}, revision {3} WHERE {1}.{5} = {3}.fidbranch AND {4})",
          mainAlias, tableAlias, tableName, revAlias, strSqlForm, revField );
      }

      return strRes;
    }

    /// <summary>
    /// Joins object o{n} to the branch changeset bc from the branch FROM clause and compares one of
    /// its columns. Unlike the other builders, the negated form joins too, appending the join
    /// directly without the join manager, and negates the comparison with a 'not' prefix instead of
    /// a NOT IN subquery.
    /// </summary>
    string BuildBranchChangesetsJoin(
      Predicate pred, string objAlias, string fieldname )
    {
      string strCond = string.Format( "bc.iobjid={0}.iobjid", objAlias );

      if ( !pred.IsNegated )
      {
        InnerJoinWithTableIfItsNecessary( EnumJoinTable.enBranchChangesetObject, 
          "object", ref objAlias, strCond );
        return GetOperatorForm( pred, string.Format( "{0}.{1}", objAlias, fieldname ) );
      }
      else // not eq / not like
      {
        mFrom.AppendFormat( " INNER JOIN object {0} ON {1}", objAlias, strCond );
        return "not " + GetOperatorForm( pred, string.Format( "{0}.{1}", objAlias, fieldname ) );
      }
    }

    /// <summary>
    /// Links mainAlias to attributerealizations through fidsourceobject, meaning attributes applied
    /// to the main row, and compares one realization column: fidattribute for the type, svalue for
    /// the value. Negated, the NOT IN subquery lists rows having a matching realization.
    /// </summary>
    string BuildJoinWithAttributeTable(
      Predicate pred, string mainAlias, string tableName, string tableAlias,
      string attrAlias, string fieldname )
    {
      string strRes = string.Empty;

      if ( !pred.IsNegated )
      {
        string strCond = string.Format(
          "{0}.iobjid={1}.fidsourceobject", mainAlias, attrAlias );                    
        InnerJoinWithTableIfItsNecessary(
          EnumJoinTable.enAttributeRealization, 
          "attributerealizations", ref attrAlias, strCond );
        strRes = GetOperatorForm( pred, string.Format( "{0}.{1}", attrAlias, fieldname ) );
      }
      else // not eq / not like
      {
        string strSqlForm = GetOperatorForm( pred, string.Format( "{0}.{1}", attrAlias, fieldname ) );
        strRes = string.Format(
          "{0}.iobjid NOT IN (" +
          "SELECT {1}.iobjid FROM {2} {1}, attributerealizations {3} WHERE {1}.iobjid = {3}.fidsourceobject AND {4})",
          mainAlias, tableAlias, tableName, attrAlias, strSqlForm );
      }

      return strRes;
    }

    /// <summary>
    /// Two-step join: the main row's fidreplicationlog leads to a log, whose fidreplicationsource
    /// leads to the source whose fieldname is compared.
    /// </summary>
    string BuildJoinWithReplicationTable(
      Predicate pred, string mainAlias, string tableName, string tableAlias,
      string replLogAlias, string replSourceAlias, string fieldname )
    {
      string strRes = string.Empty;

      if ( !pred.IsNegated )
      {
        string strCond = string.Format(
          "{0}.fidreplicationlog={1}.iobjid", mainAlias, replLogAlias );
        InnerJoinWithTableIfItsNecessary(
          EnumJoinTable.enReplicationLog, "replicationlog",
          ref replLogAlias, strCond );

        // Built after the log join so it names the alias the log really has; if an earlier
        // predicate already joined the log, replLogAlias now holds that older alias.
        strCond = string.Format(
          "{0}.fidreplicationsource={1}.iobjid", replLogAlias, replSourceAlias );
        InnerJoinWithTableIfItsNecessary(
          EnumJoinTable.enReplicationSource, "replicationsource",
          ref replSourceAlias, strCond );

        strRes = GetOperatorForm( pred, string.Format( "{0}.{1}", replSourceAlias, fieldname ) );
      }
      else // not eq / not like
      {
        string strSqlForm = GetOperatorForm( pred, string.Format( "{0}.{1}", replSourceAlias, fieldname ) );
        strRes = string.Format(
          "{0}.iobjid NOT IN (" +
          "SELECT {1}.iobjid FROM {2} {1}, replicationlog {3}, replicationsource {4}" +
          " WHERE {1}.fidreplicationlog = {3}.iobjid AND {3}.fidreplicationsource = {4}.iobjid AND {5})",
          mainAlias, tableAlias, tableName, replLogAlias, replSourceAlias, strSqlForm );
      }

      return strRes;
    }

    /// <summary>
    /// Like the two-step replication join but stopping at the log, so fieldname is a log column
    /// such as dtimestamp.
    /// </summary>
    string BuildJoinWithReplicationLogTable(
      Predicate pred, string mainAlias, string tableName, string tableAlias,
      string replLogAlias, string fieldname )
    {
      string strRes = string.Empty;

      if ( !pred.IsNegated )
      {
        string strCond = string.Format(
          "{0}.fidreplicationlog={1}.iobjid", mainAlias, replLogAlias );
        InnerJoinWithTableIfItsNecessary(
          EnumJoinTable.enReplicationLog, "replicationlog",
          ref replLogAlias, strCond );

        strRes = GetOperatorForm( pred, string.Format( "{0}.{1}", replLogAlias, fieldname ) );
      }
      else // not eq / not like
      {
        string strSqlForm = GetOperatorForm( pred, string.Format( "{0}.{1}", replLogAlias, fieldname ) );
        strRes = string.Format(
          "{0}.iobjid NOT IN (" +
          "SELECT {1}.iobjid FROM {2} {1}, replicationlog {3}" +
          " WHERE {1}.fidreplicationlog = {3}.iobjid AND {4})",
          mainAlias, tableAlias, tableName, replLogAlias, strSqlForm );
      }

      return strRes;
    }

    string DoRevisionPredicateResolution( Predicate pred )
    {
      string strRes = null;

      switch ( pred.FieldType )
      {
        case EnumQueryAttributeType.RevisionType:
          strRes = GetOperatorForm( pred, "r.itype" );
          break;
        case EnumQueryAttributeType.RevisionSize:
          strRes = GetOperatorForm( pred, "r.isize" );
          break;
        case EnumQueryAttributeType.RevisionChangeset:
          // Changeset matches are limited to rows with fidbranch other than -1; the text also
          // names r.fidbranch, so BuildQuery appends no second filter.
          strRes = "(" + GetOperatorForm( pred, "r.fidchangeset" ) + " AND r.fidbranch != -1)";
          break;
        case EnumQueryAttributeType.RevisionShelve:
          // Shelved revisions have fidbranch -1 and are matched by the negated changeset id:
          // shelve 5 matches rows whose fidchangeset is -5. The minus sign is dropped from the
          // parameter name, which uses r_fidchangeset.
          strRes = "(" + GetOperatorForm( pred, "-r.fidchangeset" ) + " AND r.fidbranch = -1)";
          break;
        case EnumQueryAttributeType.RevisionBranch:
          strRes = GetOperatorForm( pred, "r.fidbranch" );
          break;
        case EnumQueryAttributeType.RevisionItem:
        // Item and item id resolve to the same column.
        case EnumQueryAttributeType.RevisionItemId:
          strRes = GetOperatorForm( pred, "r.fiditem" );
          break;
        case EnumQueryAttributeType.RevisionParent:
          strRes = GetOperatorForm( pred, "r.fidparentrevision" );
          break;
        case EnumQueryAttributeType.RevisionReturnParent:
          // This case leaves strRes null: the predicate changes FROM and the select list instead
          // of adding a WHERE term.
          AddReturnParentRevisionPredicate( pred );
          break;
        case EnumQueryAttributeType.RevisionArchived:
          {
            // Archived status depends on whether a Source row with segment 0 exists in
            // revisiondata; data{n} is a fresh alias for that table.
            string strData = "data" + mJoinId++;
            // bSource is ('T' given) XOR negated: 'T' plain or any other value negated asks for
            // revisions with such a row, 'T' negated or another value plain asks for revisions
            // without one.
            bool bSource = ( ( string )pred.Object1.SolvedValue == "T" ) ^ pred.IsNegated;
            if ( bSource )
            {
              string strCond = string.Format(
                "({0}.fidobject = r.iobjid AND {0}.itype = {1} AND {0}.isegment = 0)",
                strData, ( short )RevisionDataType.Source );
              // The inner join alone filters the rows, so the WHERE term is empty; this branch
              // leaves the predicate's flags as they are.
              InnerJoinWithTableIfItsNecessary( EnumJoinTable.enData, "revisiondata", ref strData, strCond );
              strRes = string.Empty;
            }
            else
            {
              // Revisions having the row are excluded by an uncorrelated subquery; its text is
              // wrapped and the flags cleared.
              strRes = string.Format(
                "r.iobjid NOT IN (" +
                "SELECT revisiondata.fidobject FROM revision, revisiondata" +
                " WHERE revisiondata.fidobject = revision.iobjid AND revisiondata.itype = {0} AND revisiondata.isegment = 0)",
                ( short )RevisionDataType.Source );
              strRes = ParentResolvedPredicate( pred, strRes );
            }
          }
          break;
      }

      return strRes;
    }

    /// <summary>
    /// Makes the query return the parent of each revision matched by the conditions: conditions
    /// still filter r and o, while the parent revision r{n} and its object o{n} are joined and the
    /// select is rewritten to read them. Value 'F' leaves the query unchanged.
    /// </summary>
    void AddReturnParentRevisionPredicate( Predicate pred )
    {
      if ( pred.Object1 != null && pred.Object1.SolvedValue != null &&
        pred.Object1.SolvedValue.Equals( "F" ) )
        return;

      long lId = mJoinId++;
      string strRevAlias = "r" + lId;
      string strObjAlias = "o" + lId;

      mFrom.AppendFormat( " INNER JOIN revision {0} ON r.fidparentrevision = {0}.iobjid", strRevAlias );
      mFrom.AppendFormat( " INNER JOIN object {0} ON {0}.iobjid={1}.iobjid", strObjAlias, strRevAlias );

      // Example with mJoinId 4: 'o.iobjid, ..., r.*' becomes 'o4.iobjid, ..., r4.*'. Every 'o.' in
      // the select is replaced, and in the revision select those are all object columns.
      mSelect.Replace( "r.*", strRevAlias + ".*" );
      mSelect.Replace( "o.", strObjAlias + "." );
    }

    string DoMarkerPredicateResolution( Predicate pred )
    {
      string strRes = null;

      switch ( pred.FieldType )
      {
        case EnumQueryAttributeType.MarkerName:
          strRes = GetOperatorForm( pred, "m.sname" );
          break;
        case EnumQueryAttributeType.MarkerBranch:
          // MarkerBranch filters on the branch of the marker's changeset c.
          strRes = GetOperatorForm( pred, "c.fidbranch" );
          break;
        case EnumQueryAttributeType.MarkerChangeset:
          strRes = GetOperatorForm( pred, "m.fidchangeset" );
          break;
      }

      return strRes;
    }

    string DoChangesetPredicateResolution( Predicate pred )
    {
      string strRes = null;

      switch ( pred.FieldType )
      {
        case EnumQueryAttributeType.ChangesetId:
          strRes = GetOperatorForm( pred, "cs.ichangesetid" );
          break;
        case EnumQueryAttributeType.ChangesetBranch:
          strRes = GetOperatorForm( pred, "cs.fidbranch" );
          break;
        case EnumQueryAttributeType.ChangesetParent:
          strRes = GetOperatorForm( pred, "cs.iparentid" );
          break;
        case EnumQueryAttributeType.ChangesetOnlyWithRevisions:
          // Value 'F' adds nothing. Otherwise the changeset is inner-joined to per-changeset
          // revision counts, which drops changesets that have no revision rows; strRes stays null
          // because the filter lives in FROM.
          if ( pred.Object1 != null && pred.Object1.SolvedValue != null
            && pred.Object1.SolvedValue.Equals( "F" ) )
            break;

          string strSubq = "(SELECT count(rcs.iobjid) revcount, rcs.fidchangeset ichangesetid FROM revision rcs " +
            "GROUP BY rcs.fidchangeset)";
          // The derived table is joined under enChangesetRevisionCount, so repeated predicates of
          // this field reuse one count join.
          string strRevAlias = "csrevcount" + mJoinId++;
          string strCond = "cs.ichangesetid = " + strRevAlias + ".ichangesetid";
          InnerJoinWithTableIfItsNecessary(
            EnumJoinTable.enChangesetRevisionCount, strSubq,
            ref strRevAlias, strCond );
          break;
        case EnumQueryAttributeType.ChangesetReturnParent:
          AddReturnParentChangesetPredicate( pred );
          break;
      }

      return strRes;
    }

    /// <summary>
    /// Same as the revision variant: conditions filter cs, while cs{n}, the changeset whose id is
    /// cs.iparentid, and its object o{n} are what the select reads.
    /// </summary>
    void AddReturnParentChangesetPredicate( Predicate pred )
    {
      if ( pred.Object1 != null && pred.Object1.SolvedValue != null &&
        pred.Object1.SolvedValue.Equals( "F" ) )
        return;

      long lId = mJoinId++;
      string strChAlias = "cs" + lId;
      string strObjAlias = "o" + lId;

      mFrom.AppendFormat( " INNER JOIN changeset {0} ON cs.iparentid = {0}.ichangesetid", strChAlias );
      mFrom.AppendFormat( " INNER JOIN object {0} ON {0}.iobjid={1}.iobjid", strObjAlias, strChAlias );

      mSelect.Replace( "cs.*", strChAlias + ".*" );
      mSelect.Replace( "o.", strObjAlias + "." );
    }

    /// <summary>
    /// Shelves are changeset rows, so ChangesetId compares the stored id and ShelveId the negated
    /// one: shelve 5 matches row -5.
    /// </summary>
    string DoShelvePredicateResolution( Predicate pred )
    {
      string strRes;

      switch ( pred.FieldType )
      {
        case EnumQueryAttributeType.ChangesetId:
          strRes = GetOperatorForm( pred, "cs.ichangesetid" );
          break;
        case EnumQueryAttributeType.ShelveId:
          strRes = GetOperatorForm( pred, "-cs.ichangesetid" );
          break;
        case EnumQueryAttributeType.ChangesetParent:
          strRes = GetOperatorForm( pred, "cs.iparentid" );
          break;

        default:
          strRes = null;
          break;
      }
      return strRes;
    }

    string DoBranchPredicateResolution( Predicate pred )
    {
      string strRes;

      switch ( pred.FieldType )
      {
        case EnumQueryAttributeType.BranchName:
          strRes = GetOperatorForm( pred, "b.sname" );
          break;
        case EnumQueryAttributeType.BranchParent:
          strRes = GetOperatorForm( pred, "b.fidparent" );
          break;
        default:
          strRes = null;
          break;
      }
      return strRes;
    }

    /// <summary>
    /// Source and value go through attribute realizations; source passes linksource, the
    /// fidsourceobject column name.
    /// </summary>
    string DoAttributeEntityPredicateResolution( Predicate pred )
    {
      string strRes;

      switch ( pred.FieldType )
      {
        case EnumQueryAttributeType.AttributeEntityName:
          strRes = GetOperatorForm( pred, "a.sname" );
          break;
        case EnumQueryAttributeType.AttributeEntitySource:
          strRes = ResolveJoinedForAttributeEntity( pred, linksource );
          break;
        case EnumQueryAttributeType.AttributeEntityValue:
          strRes = ResolveJoinedForAttributeEntity( pred, "svalue" );
          break;
        default:
          strRes = null;
          break;
      }
      return strRes;
    }

    /// <summary>
    /// Joins attributerealizations to the attribute a by fidattribute and compares one realization
    /// column. It shares the enAttributeRealization kind with the common attribute predicates, so
    /// within one query whichever joins first fixes the join condition. Negated, a NOT IN subquery
    /// over a{n} and ar{n} excludes attributes having a matching realization.
    /// </summary>
    string ResolveJoinedForAttributeEntity( Predicate pred, string column )
    {
      int lId = mJoinId++;
      string strRes;

      string strAlias1 = "ar" + lId;
      string strAlias2 = "a" + lId;
      if ( !pred.IsNegated )
      {
        string strCond = string.Format(
          "a.iobjid = {0}.fidattribute", strAlias1 );
        InnerJoinWithTableIfItsNecessary(
          EnumJoinTable.enAttributeRealization, "attributerealizations",
          ref strAlias1, strCond );
        strRes = GetOperatorForm( pred, string.Format( "{0}.{1}",
          strAlias1, column ) );
      }
      else
      {
        string strSql = GetOperatorForm( pred, string.Format( "{0}.{1}",
          strAlias1, column ) );
        strRes =
          string.Format( "a.iobjid NOT IN (" +
          "SELECT {0}.iobjid FROM attribute {0}, attributerealizations {1} WHERE {0}.iobjid = {1}.fidattribute AND {2})",
          strAlias2, strAlias1, strSql );
      }

      return ParentResolvedPredicate( pred, strRes );
    }

    string DoLinkEntityPredicateResolution( Predicate pred )
    {
      string strRes;

      switch ( pred.FieldType )
      {
        case EnumQueryAttributeType.LinkEntityName:
          strRes = GetOperatorForm( pred, "l.sname" );
          break;
        case EnumQueryAttributeType.LinkEntitySource:
          strRes = ResolveJoinedForLink( pred, true );
          break;
        case EnumQueryAttributeType.LinkEntityDestination:
          strRes = ResolveJoinedForLink( pred, false );
          break;
        default:
          strRes = null;
          break;
      }
      return strRes;
    }

    /// <summary>
    /// Same pattern for links: realizations of link l, comparing fidsourceobject when IsSource and
    /// fiddestinationobject otherwise.
    /// </summary>
    string ResolveJoinedForLink( Predicate pred, bool IsSource )
    {
      int lId = mJoinId++;
      string strRes;
      string strAlias1 = "lr" + lId;
      string strAlias2 = "l" + lId;
      string strCol = IsSource ? linksource : linkdestination;
      if ( !pred.IsNegated )
      {
        string strCond = string.Format( "l.iobjid = {0}.fidlink", strAlias1 );
        InnerJoinWithTableIfItsNecessary(
          EnumJoinTable.enLinkRealization, "linkrealization", ref strAlias1, strCond );
        strRes = GetOperatorForm( pred,
          string.Format( "{0}.{1}", strAlias1, strCol ) );
      }
      else
      {
        string strSql = GetOperatorForm( pred,
          string.Format( "{0}.{1}", strAlias1, strCol ) );
        strRes =
          string.Format( "l.iobjid NOT IN (" +
          "SELECT {0}.iobjid FROM link {0}, linkrealization {1} WHERE {0}.iobjid = {1}.fidlink AND {2})",
          strAlias2, strAlias1, strSql );
      }

      return ParentResolvedPredicate( pred, strRes );
    }

    string DoUserPredicateResolution( Predicate pred )
    {
      string strRes;

      switch ( pred.FieldType )
      {
        case EnumQueryAttributeType.UserCode:
          strRes = GetOperatorForm( pred, "s.scode" );
          break;
        case EnumQueryAttributeType.UserGroup:
          strRes = GetOperatorForm( pred, "s.sgroup" );
          break;
        case EnumQueryAttributeType.UserActive:
          strRes = GetOperatorForm( pred, "s.sactive" );
          break;
        default:
          strRes = null;
          break;
      }
      return strRes;
    }

    string DoLinkPredicateResolution( Predicate pred )
    {
      string strRes;

      switch ( pred.FieldType )
      {
        case EnumQueryAttributeType.LinkType:
          strRes = GetOperatorForm( pred, "lr.fidlink" );
          break;
        case EnumQueryAttributeType.LinkSrcObj:
          strRes = GetOperatorForm( pred, "lr.fidsourceobject" );
          break;
        case EnumQueryAttributeType.LinkDstObj:
          strRes = GetOperatorForm( pred, "lr.fiddestinationobject" );
          break;
        default:
          strRes = null;
          break;
      }
      return strRes;
    }

    /// <summary>
    /// LinkType compares the link id directly; the branch and changeset fields go through the
    /// changesets at either end of the realization.
    /// </summary>
    string DoMergePredicateResolution( Predicate pred )
    {
      string strRes;

      switch ( pred.FieldType )
      {
        case EnumQueryAttributeType.LinkType:
          strRes = GetOperatorForm( pred, "lr.fidlink" );
          break;
        case EnumQueryAttributeType.MergeSrcBranch:
          strRes = ResolveJoinedForMergeSrcChangeset( pred, "fidbranch" );
          break;
        case EnumQueryAttributeType.MergeDstBranch:
          strRes = ResolveJoinedForMergeDstChangeset( pred, "fidbranch" );
          break;
        case EnumQueryAttributeType.MergeSrcChangeset:
          strRes = ResolveJoinedForMergeSrcChangeset( pred, "ichangesetid" );
          break;
        case EnumQueryAttributeType.MergeDstChangeset:
          strRes = ResolveJoinedForMergeDstChangeset( pred, "ichangesetid" );
          break;
        default:
          strRes = null;
          break;
      }
      return strRes;
    }

    /// <summary>
    /// Resolves the branch or changeset of a merge source. A realization's source is either a
    /// changeset or another link realization whose destination is the changeset, so three LEFT
    /// joins cover both paths: c{id1} as direct source, lr{id2} as source realization, c{id2} as
    /// that realization's destination. Left joins keep rows where only one path exists. With
    /// mJoinId 3 the aliases are c3, lr4 and c4.
    /// </summary>
    string ResolveJoinedForMergeSrcChangeset( Predicate pred, string field )
    {
      int id1 = mJoinId++;
      int id2 = mJoinId++;
      string alias1 = "c" + id1;
      string alias2 = "lr" + id2;
      string alias3 = "c" + id2;

      if ( !pred.IsNegated )
      {
        string cond1 = string.Format( "lr.{0} = {1}.iobjid", linksource, alias1 );
        LeftJoinWithTableIfItsNecessary(
          EnumJoinTable.enChangesetBySrc, "changeset", ref alias1, cond1 );
        string cond2 = string.Format( "lr.{0} = {1}.iobjid", linksource, alias2 );
        LeftJoinWithTableIfItsNecessary(
          EnumJoinTable.enLinkRealiaztionBySrc, "linkrealization", ref alias2, cond2 );
        string cond3 = string.Format( "{0}.{1} = {2}.iobjid", alias2, linkdestination, alias3 );
        LeftJoinWithTableIfItsNecessary(
          EnumJoinTable.enChangesetByIntervalDst, "changeset", ref alias3, cond3 );
        // Two parameters are made from the same value; the OR picks the direct changeset when no
        // source realization joined and that realization's destination otherwise.
        string sql1 = GetOperatorForm( pred, string.Format( "{0}.{1}", alias1, field ) );
        string sql2 = GetOperatorForm( pred, string.Format( "{0}.{1}", alias3, field ) );

        return ParentResolvedPredicate( pred,
          string.Format( "({0}.iobjid is null AND {1}) OR ({0}.iobjid is not null AND {2})",
          alias2, sql1, sql2 ) );
      }
      else
      {
        // Negated, realizations matched through either path are excluded by two NOT IN subqueries;
        // alias4 reuses id1 with the lr prefix and alias5 takes one more number.
        string alias4 = "lr" + id1;
        string sql3 = string.Format( "SELECT {0}.iobjid FROM linkrealization {0} INNER JOIN changeset {1}" +
          " ON {0}.{2} = {1}.iobjid WHERE {3}",
          alias4, alias1, linksource,
          GetOperatorForm( pred, string.Format( "{0}.{1}", alias1, field ) ) );

        string alias5 = "lr" + mJoinId++;
        string sql4 = string.Format( "SELECT {0}.iobjid FROM linkrealization {0}" +
          " INNER JOIN linkrealization {1} ON {0}.{2} = {1}.iobjid" +
          " INNER JOIN changeset {3} ON {1}.{4} = {3}.iobjid WHERE {5}",
          alias5, alias2, linksource, alias3, linkdestination,
          GetOperatorForm( pred, string.Format( "{0}.{1}", alias3, field ) ) );
        return ParentResolvedPredicate( pred,
          string.Format( "lr.iobjid NOT IN ({0}) AND lr.iobjid NOT IN ({1})",
            sql3, sql4 ) );
      }
    }

    /// <summary>
    /// The destination is resolved through one inner join on fiddestinationobject, or a NOT IN
    /// subquery over the same tables when negated.
    /// </summary>
    string ResolveJoinedForMergeDstChangeset( Predicate pred, string field )
    {
      int id1 = mJoinId++;
      string alias1 = "c" + id1;
      if ( !pred.IsNegated )
      {
        string cond1 = string.Format( "lr.{0} = {1}.iobjid", linkdestination, alias1 );
        InnerJoinWithTableIfItsNecessary(
          EnumJoinTable.enChangesetByDst, "changeset", ref alias1, cond1 );
        string sql1 = GetOperatorForm( pred, string.Format( "{0}.{1}", alias1, field ) );

        return ParentResolvedPredicate( pred, sql1 );
      }
      else
      {
        string alias4 = "lr" + id1;
        string sql3 = GetOperatorForm( pred, string.Format( "{0}.{1}", alias1, field ) );
        return ParentResolvedPredicate( pred,
          string.Format( "lr.iobjid NOT IN (SELECT {0}.iobjid FROM changeset {1}, linkrealization {0}" +
          " WHERE {0}.{2} = {1}.iobjid AND {3} )",
          alias4, alias1, linkdestination, sql3 ) );
      }
    }

    string DoAttributePredicateResolution( Predicate pred )
    {
      string strRes;

      switch ( pred.FieldType )
      {
        case EnumQueryAttributeType.AttributeType:
          strRes = GetOperatorForm( pred, "ar.fidattribute" );
          break;
        case EnumQueryAttributeType.AttributeSrcObj:
          strRes = GetOperatorForm( pred, "ar.fidsourceobject" );
          break;
        case EnumQueryAttributeType.AttributeValue:
          strRes = GetOperatorForm( pred, "ar.svalue" );
          break;
        default:
          strRes = null;
          break;
      }
      return strRes;
    }

    /// <summary>
    /// Compares a column of the revision on one side of a move: the source dir revision when
    /// IsSource, else the destination one. Non-negated, revision is joined once per side
    /// (enRevisionBySrc or enRevisionByDst), so source and destination predicates use separate
    /// revision rows.
    /// </summary>
    string ResolveJoinedForMoveRevision(
      Predicate pred, string field, bool IsSource, bool bIsChangesetCondition )
    {
      int lId = mJoinId++;
      string strRes;

      string strAlias1 = "r" + lId;
      string strAlias2 = "mvr" + lId;
      // strCol names the move column holding the revision id for the chosen side.
      string strCol = IsSource ? sourcedirrev : destinationdirrev;
      // When negated, the NOT IN compares the move row id, collected from moves whose strCol
      // revision matches.
      string strOtherCol = IsSource ? destinationdirrev : sourcedirrev;
      if ( !pred.IsNegated )
      {
        EnumJoinTable eType = IsSource ? EnumJoinTable.enRevisionBySrc : EnumJoinTable.enRevisionByDst;
        string strCond = string.Format( "mvr.{0} = {1}.iobjid", strCol, strAlias1 );
        InnerJoinWithTableIfItsNecessary( eType, "revision", ref strAlias1, strCond );
        strRes = GetOperatorForm( pred,
          string.Format( "{0}.{1}", strAlias1, field ) );
      }
      else
      {
        string strSql = GetOperatorForm( pred,
          string.Format( "{0}.{1}", strAlias1, field ) );
        strRes =
          string.Format( "mvr.iobjid NOT IN (SELECT {1}.iobjid FROM revision {2}, moverealization {1}" +
          " WHERE {1}.{3} = {2}.iobjid AND {4} )",
          strOtherCol, strAlias2, strAlias1, strCol, strSql );
      }

      return ParentResolvedPredicate( pred, strRes );
    }

    /// <summary>
    /// Removed rows have no destination dir revision, so their changeset and branch fields are read
    /// from the source side.
    /// </summary>
    string DoRemovedRealizationPredicateResolution( Predicate pred )
    {
      string strRes;

      switch ( pred.FieldType )
      {
        case EnumQueryAttributeType.RevisionChangeset:
          strRes = ResolveJoinedForMoveRevision( pred, "fidchangeset", true, true );
          break;
        case EnumQueryAttributeType.RevisionBranch:
          strRes = ResolveJoinedForMoveRevision( pred, "fidbranch", true, false );
          break;
        case EnumQueryAttributeType.MoveSrcDirRev:
          strRes = GetOperatorForm( pred, "mvr.fidsourcedirrev" );
          break;
        case EnumQueryAttributeType.RevisionItem:
        case EnumQueryAttributeType.RevisionItemId:
          strRes = GetOperatorForm( pred, "mvr.fiditem" );
          break;
        default:
          strRes = null;
          break;
      }
      return strRes;
    }

    string DoMoveRealizationPredicateResolution( Predicate pred )
    {
      string strRes;

      switch ( pred.FieldType )
      {
        case EnumQueryAttributeType.RevisionItem:
        case EnumQueryAttributeType.RevisionItemId:
          strRes = GetOperatorForm( pred, "mvr.fiditem" );
          break;
        case EnumQueryAttributeType.MoveSrcChangeset:
          strRes = ResolveJoinedForMoveRevision( pred, "fidchangeset", true, true );
          break;
        case EnumQueryAttributeType.MoveSrcBranch:
          strRes = ResolveJoinedForMoveRevision( pred, "fidbranch", true, false );
          break;
        case EnumQueryAttributeType.MoveSrcDirRev:
          strRes = GetOperatorForm( pred, "mvr.fidsourcedirrev" );
          break;
        case EnumQueryAttributeType.MoveDstChangeset:
          strRes = ResolveJoinedForMoveRevision( pred, "fidchangeset", false, true );
          break;
        case EnumQueryAttributeType.MoveDstBranch:
          strRes = ResolveJoinedForMoveRevision( pred, "fidbranch", false, false );
          break;
        case EnumQueryAttributeType.MoveDstDirRev:
          strRes = GetOperatorForm( pred, "mvr.fiddestinationdirrev" );
          break;
        default:
          strRes = null;
          break;
      }

      return strRes;
    }

    string ResolveJoinedForReplicationBranch( Predicate pred, string field )
    {
      if ( pred.IsNegated )
        return "1=1";

      int id = mJoinId++;
      string objAlias = "o" + id;
      string chAlias = "cs" + id;
      string objAlias2 = "o" + mJoinId++;

      // A log matches if it replicated a changeset whose field matches, or an object whose own id
      // equals the value; UNION ALL merges the two log id lists. Each half gets its own parameter.
      return string.Format(
        "rl.iobjid IN (" +
        "SELECT {0}.fidreplicationlog as fidreplicationlog " +
        "  FROM object {0} INNER JOIN changeset {1} ON {1}.iobjid = {0}.iobjid" +
        "  WHERE {2} " +
        "UNION ALL " +
        "SELECT {3}.fidreplicationlog as fidreplicationlog " + 
        " FROM object {3} WHERE {4})",
        objAlias, chAlias, GetOperatorForm( pred, string.Format( "{0}.{1}", chAlias, field ) ),
        objAlias2, GetOperatorForm( pred, objAlias2 + ".iobjid" ) );
    }

    string DoReplicationSourcePredicateResolution( Predicate pred )
    {
      string strRes;
      switch ( pred.FieldType )
      {
        case EnumQueryAttributeType.SourceId:
          strRes = GetOperatorForm( pred, "rs.iobjid" );
          break;
        case EnumQueryAttributeType.SourceServer:
          strRes = GetOperatorForm( pred, "rs.sserver" );
          break;
        case EnumQueryAttributeType.SourceRepository:
          strRes = GetOperatorForm( pred, "rs.srepository" );
          break;
        default:
          strRes = null;
          break;
      }
      return strRes;
    }

    string DoReplicationLogPredicateResolution( Predicate pred )
    {
      // Log queries also join the source, so source fields are tried first.
      string strRes = DoReplicationSourcePredicateResolution( pred );
      if ( strRes != null )
        return strRes;

      switch ( pred.FieldType )
      {
        case EnumQueryAttributeType.ReplicationLogId:
          strRes = GetOperatorForm( pred, "rl.iobjid" );
          break;
        case EnumQueryAttributeType.ReplicationLogDate:
          strRes = GetOperatorForm( pred, "rl.dtimestamp" );
          break;
        case EnumQueryAttributeType.ReplicationLogOwner:
          {
            int iId = mJoinId++;
            string strSeidAlias = "s" + iId;
            string strReplLogAlias = "rl" + iId;
            // The owner of a log: seid joined on rl.fidowner, or a NOT IN subquery over rl{n} when
            // negated.
            strRes = ParentResolvedPredicate( pred,
              BuildJoinWithSeidTable( pred, "rl", "replicationlog", strReplLogAlias,
              strSeidAlias, "fidowner" ) );
          }
          break;
        case EnumQueryAttributeType.ReplicationLogPackage:
          strRes = GetOperatorForm( pred, "rl.spackage" );
          break;
        case EnumQueryAttributeType.ReplicationLogBranch:
          strRes = ResolveJoinedForReplicationBranch( pred, "fidbranch" );
          DoSelectWithDistinct();
          break;
        default:
          strRes = null;
          break;
      }
      return strRes;
    }

    /// <summary>
    /// Unknown fields yield an empty string here rather than null.
    /// </summary>
    string DoReviewPredicateResolution( Predicate pred )
    {
      switch ( pred.FieldType )
      {
        case EnumQueryAttributeType.ReviewStatus:
          return GetOperatorForm( pred, "rvw.istatus" );
        case EnumQueryAttributeType.ReviewAssignee:
          return ParentResolvedPredicate( pred, BuildJoinWithReviewUserTable( pred, "rvw", ReviewUserType.Reviewer ) );
        case EnumQueryAttributeType.ReviewTarget:
        case EnumQueryAttributeType.ReviewTargetId:
          return GetOperatorForm( pred, "rvw.fidtarget" );
        case EnumQueryAttributeType.ReviewTitle:
          return GetOperatorForm( pred, "rvw.stitle" );
        case EnumQueryAttributeType.ReviewTargetType:
          return GetOperatorForm( pred, "rvw.itargettype" );
        default:
          return string.Empty;
      }
    }

    /// <summary>
    /// Assignees are the seid codes of reviewuser rows whose itype equals the ReviewUserType code,
    /// written as a literal. Non-negated, reviewuser and then seid are joined, the second condition
    /// built after the first join so it names the alias actually in FROM. Negated, a NOT IN
    /// subquery over review ids is returned.
    /// </summary>
    string BuildJoinWithReviewUserTable( Predicate pred, string reviewAlias, ReviewUserType type )
    {
      int id = mJoinId++;
      string ruAlias = "rvwu" + id;
      string seidAlias = "s" + id;

      string resultSql = string.Empty;
      string condition = string.Empty;

      if ( pred.IsNegated )
      {
        string sql = GetOperatorForm( pred, seidAlias + ".scode" );
        return string.Format( "{0}.iobjid NOT IN (SELECT {1}.fidreview FROM reviewuser {1} INNER JOIN seid {2} ON {1}.fiduser={2}.iseidid " +
          "WHERE {1}.itype={3} AND {4})", reviewAlias, ruAlias, seidAlias, ( short )type, sql );
      }
      else // eq / like
      {
        condition = string.Format( "{0}.iobjid={1}.fidreview AND {1}.itype={2}", reviewAlias, ruAlias, ( short )type );
        InnerJoinWithTableIfItsNecessary( EnumJoinTable.enReviewUser, "reviewuser", ref ruAlias, condition );
        condition = ruAlias + ".fiduser=" + seidAlias + ".iseidid";
        InnerJoinWithTableIfItsNecessary( EnumJoinTable.enReviewUserSeid, "seid", ref seidAlias, condition );

        resultSql = GetOperatorForm( pred, seidAlias + ".scode" );
      }

      return resultSql;
    }

    string DoReviewCommentPredicateResolution( Predicate pred )
    {
      string result = string.Empty;
      switch ( pred.FieldType )
      {
        case EnumQueryAttributeType.CommentReviewId:
          result = GetOperatorForm( pred, "rvc.fidreview" );
          break;
        case EnumQueryAttributeType.CommentRevisionId:
          result = GetOperatorForm( pred, "rvc.fidrevision" );
          break;
        case EnumQueryAttributeType.CommentLocationSpec:
          result = GetOperatorForm( pred, "rvc.slocationspec" );
          break;
        case EnumQueryAttributeType.CommentType:
          result = GetOperatorForm( pred, "rvc.itype" );
          break;
        case EnumQueryAttributeType.CommentParentId:
          result = GetOperatorForm( pred, "rvc.fidparentcomment" );
          break;
        case EnumQueryAttributeType.CommentChangesetId:
          result = GetOperatorForm( pred, "rvc.fidchangeset" );
          break;
        case EnumQueryAttributeType.CommentAppliedInChangesetId:
          result = GetOperatorForm( pred, "rvc.fidappliedinchangeset" );
          break;
      }
      return result;
    }

    string DoSecuredPathPredicateResolution( Predicate pred )
    {
      string result = string.Empty;
      switch ( pred.FieldType )
      {
        case EnumQueryAttributeType.SecuredPath:
          result = GetOperatorForm( pred, "sp.spath" );
          break;
        case EnumQueryAttributeType.SecuredPathTag:
          result = GetOperatorForm( pred, "sp.stag" );
          break;
      }
      return result;
    }

    #region Tools

    string GetOperatorForm( Predicate predicate, string fieldName )
    {
      string strSqlPred = string.Empty;
      string strParamName = GetParamName( fieldName );

      // String values are escaped in place on the predicate before being stored as parameters;
      // Object1 is read without a null check, so it must be set.
      EscapeStringValues( predicate );

      if ( predicate.Object2 == null )
      {
        strSqlPred = string.Format(
          "{0} {1} {2}", fieldName, predicate.Operator, strParamName );
        mSqlParams.Add( new SqlParam( strParamName, predicate.Object1.SolvedValue ) );
      }
      else
      { 
        string strParamName1 = strParamName + "_1";
        string strParamName2 = strParamName + "_2";
        strSqlPred = string.Format(
          "{0} BETWEEN {1} AND {2}", fieldName, strParamName1, strParamName2 );
        mSqlParams.Add( new SqlParam( strParamName1, predicate.Object1.SolvedValue ) );
        mSqlParams.Add( new SqlParam( strParamName2, predicate.Object2.SolvedValue ) );
      }
      return strSqlPred;
    }

    /// <summary>
    /// Runs the escape delegate given to the constructor on string values only; other values pass
    /// unchanged.
    /// </summary>
    void EscapeStringValues( Predicate predicate )
    {
      if ( predicate.Object1 != null
        && predicate.Object1.SolvedValue is string )
        predicate.Object1.SolvedValue = mEscaper( ( string )predicate.Object1.SolvedValue );

      if ( predicate.Object2 != null
        && predicate.Object2.SolvedValue is string )
        predicate.Object2.SolvedValue = mEscaper( ( string )predicate.Object2.SolvedValue );
    }
   
    /// <summary>
    /// Wraps a fragment in parentheses and clears IsNegated and IsParented, used where the negation
    /// is already written into the SQL or the fragment is already grouped.
    /// </summary>
    string ParentResolvedPredicate( Predicate pred, string sql )
    {
      pred.IsNegated = false;
      pred.IsParented = false;
      return string.Format( "({0})", sql );
    }

    /// <summary>
    /// Prefix, 'p', the parameter count and the field with dots turned into underscores and minus
    /// signs removed: ':', count 1 and '-cs.ichangesetid' give ':p1cs_ichangesetid'.
    /// </summary>
    string GetParamName( string fieldName )
    {
      return mParamPrefix + "p" + mSqlParams.Count + fieldName.Replace(".", "_").Replace("-","");
    }

    #endregion

    #region Properties

    /// <summary>
    /// The statement built once by the constructor; reading it does not rebuild anything.
    /// </summary>
    public string Query
    {
      get { return mStrQuery; }
    }

    /// <summary>
    /// Parameters in the order their names were generated, matching the placeholders in Query.
    /// </summary>
    public List<SqlParam> SqlParams
    {
      get { return mSqlParams; }
    }
    #endregion

    Query mQuery;
    char mParamPrefix;
    StringBuilder mSelect;
    StringBuilder mFrom;
    /// <summary>
    /// Counter for numbered aliases, incremented whenever a resolver needs fresh ones.
    /// </summary>
    int mJoinId;
    /// <summary>
    /// Records which join kinds are already in mFrom and under which alias.
    /// </summary>
    JoinManager mJoinMgr;
    List<SqlParam> mSqlParams;
    string mStrQuery;
    EscapeString mEscaper;
    /// <summary>
    /// Set once DISTINCT has been added to mSelect.
    /// </summary>
    bool bIsDistinct = false;

    /// <summary>
    /// Column names shared by the link, merge and attribute resolvers.
    /// </summary>
    private const string linksource = "fidsourceobject";
    private const string linkdestination = "fiddestinationobject";
    /// <summary>
    /// Move realization columns holding the source and destination directory revision ids.
    /// </summary>
    private const string sourcedirrev = "fidsourcedirrev";
    private const string destinationdirrev = "fiddestinationdirrev";
  }
}
