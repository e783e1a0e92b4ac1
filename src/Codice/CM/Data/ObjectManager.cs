/*
 * Reads the current row of a CmDataReader and turns it into repository domain objects:
 * repositories, branches, changesets, revisions, items, markers, links, attributes, reviews,
 * triggers, secured paths and replication records. Each reader method works on one row the caller
 * has already positioned, pulls columns by name or by position, maps database nulls through
 * CheckNull, and returns a new object; most return null when handed no reader. The richer Info
 * readers usually call a simpler reader first and then read further columns from the same row, so
 * one query must supply both column sets. Revision mapping caches column ordinals on the reader so
 * that rows after the first skip name lookups. Failures inside the try blocks are logged through
 * the shared static logger and rethrown unchanged.
 */
using System;
using System.Data;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Replication;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.Data
{
    /// <summary>
    /// Holds only static members. The one piece of per-reader state, the revision column-ordinal
    /// cache, is stored on the CmDataReader itself and not in this class.
    /// </summary>
    internal class ObjectManager
    {
        /// <summary>
        /// Turns DBNull.Value into a plain null and passes any other value through unchanged. The
        /// conversions that follow rely on this: Convert.ToInt64(null) returns 0 and (string)null
        /// stays null, while Convert.ToInt64(DBNull.Value) throws InvalidCastException and a cast
        /// of DBNull to string fails. So a NULL fidparent becomes 0 and a NULL sname becomes null,
        /// but a column read without CheckNull must never be NULL.
        /// </summary>
        internal static object CheckNull(object obj)
        {
            if (obj == DBNull.Value)
                return null;

            return obj;
        }

        /// <summary>
        /// Builds a Repository from the reader's current row, so the caller must already have
        /// advanced the reader onto a row. A null reader gives null. Ids and the name tolerate NULL
        /// (0 or null), but fidowner and both GUID halves are converted directly, so a NULL in any
        /// of them throws, is logged and rethrown.
        /// </summary>
        internal static object GetRepository(CmDataReader cmreader)
        {
            if (cmreader == null)
                return null;

            IDataReader sqlReader = cmreader.Reader;

            Repository rep = new Repository();
            try
            {
                rep.ObjId = Convert.ToInt64(CheckNull(sqlReader["iobjid"]));
                // Both module ids go through unsigned 32-bit conversion, so a NULL becomes 0 and a
                // negative stored value throws OverflowException instead of wrapping.
                rep.ModuleId = Convert.ToUInt32(CheckNull(sqlReader["imoduleid"]));
                rep.ParentModuleId = Convert.ToUInt32(CheckNull(sqlReader["fidparentmodule"]));
                rep.Name = (string)CheckNull(sqlReader["sname"]);
                rep.FIdOwner = Convert.ToInt64(sqlReader["fidowner"]);
                // The repository GUID is stored as two signed 64-bit halves and reassembled by
                // GUIDStorer.GuidFromLongs; the high half is passed first, and swapping the
                // arguments would produce a different GUID.
                long iguidhigh = Convert.ToInt64(sqlReader["iguidhigh"]);
                long iguidlow = Convert.ToInt64(sqlReader["iguidlow"]);
                rep.GUID = GUIDStorer.GuidFromLongs(iguidhigh, iguidlow);
                return rep;
            }
            catch (Exception ex)
            {
                // The message and stack trace are logged here, and the bare throw that follows
                // rethrows the same exception with its original stack, so callers still see and
                // handle the failure.
                mLog.ErrorFormat("Error in GetRepository. {0}\n{1}\n", ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Reads only the id and name of an attribute definition; repId is not used.
        /// GetAttributeInfo calls this first and then reads the comment, timestamp, GUID and owner
        /// from the same row.
        /// </summary>
        internal static object GetAttribute(RepId repId, CmDataReader cmreader)
    {
      if ( cmreader == null )
        return null;
			IDataReader sqlReader = cmreader.Reader;

      CMAttribute att = new CMAttribute();

      try
      {
        att.ObjId = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        att.Name = (string) CheckNull( sqlReader[ "sname" ] );
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetAttribute. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }

      return att;
    }

    /// <summary>
    /// Reads one attribute value row: the attribute it belongs to, the object it is attached to and
    /// its value text. NULL ids become 0 and a NULL value stays null. Owner, comment and timestamp
    /// are not read here, unlike GetAttributeRealizationInfo.
    /// </summary>
    internal static AttributeRealization GetAttributeRealization( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;
			IDataReader sqlReader = cmreader.Reader;

      AttributeRealization attRealization = new AttributeRealization();

      try
      {
        attRealization.ObjId = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        attRealization.FIdAttribute = Convert.ToInt64( CheckNull( sqlReader[ "fidattribute" ] ) );
        attRealization.FIdSourceObject = Convert.ToInt64( CheckNull( sqlReader[ "fidsourceobject" ] ) );
        attRealization.Value = (string) CheckNull( sqlReader[ "svalue" ] );
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetAttributeRealization. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }

      return attRealization;
    }

    /// <summary>
    /// Maps the metadata of a data segment row without touching the bdata column, so queries that
    /// do not select the blob can still use it. GetObjectData calls it first and then adds the blob
    /// from the same row.
    /// </summary>
    internal static object GetObjectDataWithoutData( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;
			IDataReader sqlReader = cmreader.Reader;

      ObjectData objectData = new ObjectData();
      try
      {
        objectData.ObjId = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        // icompression is converted without CheckNull, so a NULL there throws rather than becoming
        // 0.
        objectData.CompressionType = Convert.ToInt16( sqlReader[ "icompression" ] );
        // The segment number passes through a signed 64-bit conversion before the cast to ulong; a
        // NULL gives segment 0.
        objectData.Segment = (ulong) Convert.ToInt64( CheckNull( sqlReader[ "isegment" ] ) );
        objectData.FIdObject = Convert.ToInt64( CheckNull( sqlReader[ "fidobject" ] ) );
        // The first character of slast decides bLast: a value starting with 'T' gives true and any
        // other first character gives false. A NULL slast makes the indexing throw
        // NullReferenceException, which is logged and rethrown.
        char last = ( (string) CheckNull( sqlReader[ "slast" ] ) )[0];
        objectData.bLast = ( last == 'T' );
        objectData.DataType = (RevisionDataType) Convert.ToInt16( CheckNull( sqlReader[ "itype" ] ) );
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetObjectDataWithoutData. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }

      return objectData;
    }


    /// <summary>
    /// Adds the blob to the metadata that GetObjectDataWithoutData maps, so the query must select
    /// bdata as well as that method's columns. cmreader must not be null here, because both the
    /// returned object and cmreader.Reader are used directly after the call.
    /// </summary>
    internal static object GetObjectData( RepId repId, CmDataReader cmreader )
    {
      ObjectData objectData = (ObjectData) GetObjectDataWithoutData( repId, cmreader );
			IDataReader sqlReader = cmreader.Reader;

      try
      {
        // A NULL blob leaves Data as null instead of throwing.
        objectData.Data = (byte[]) CheckNull( sqlReader[ "bdata" ] );
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetObjectData. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }

      return objectData;
    }

        /// <summary>
        /// Reads the core branch columns; GetBranchInfo calls it and then adds comment, timestamp,
        /// owner, GUID and ACL from the same row. A NULL parent becomes 0.
        /// </summary>
        internal static Branch GetBranch(RepId repId, CmDataReader cmreader)
    {
      if ( cmreader == null )
        return null;
			IDataReader sqlReader = cmreader.Reader;
      Branch br = new Branch();
      try
      {
        br.ObjId = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        br.Name = (string) CheckNull( sqlReader[ "sname" ] );
        br.FIdParent = Convert.ToInt64(CheckNull(sqlReader["fidparent"]));
        // The first character of ssmart decides bIsSmart, so "T" gives true and "F" false. Unlike
        // scomplete in GetChangeset, a NULL here throws NullReferenceException instead of meaning
        // false.
        char smart = ((string)CheckNull(sqlReader["ssmart"]))[0];
        br.bIsSmart = (smart == 'T');
        br.IChangesetId = Convert.ToInt64( CheckNull( sqlReader[ "ichangesetid" ] ) );
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetBranch. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
      return ( br );
    }

    /// <summary>
    /// Reads only the id and type of an item. A NULL itype becomes 0. GetItemInfo wraps this and
    /// adds timestamp and owner.
    /// </summary>
    internal static object GetItem( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;
			IDataReader sqlReader = cmreader.Reader;

      Item item = new Item();

      try
      {
        item.ObjId = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        item.Type = Convert.ToInt16( CheckNull( sqlReader[ "itype" ] ) );
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetItem. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
      return ( item );
    }

    /// <summary>
    /// Reads the id and name of a link definition; GetLinkInfo builds on it with comment,
    /// timestamp, GUID and owner.
    /// </summary>
    internal static Link GetLink( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

			IDataReader sqlReader = cmreader.Reader;

      Link link = new Link();

      try
      {
        link.ObjId = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        link.Name = (string) CheckNull( sqlReader[ "sname" ] );
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetLink. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
      return( link );
    }

    /// <summary>
    /// Reads one link instance: the link definition it realizes and the ids of its source and
    /// destination objects. Any NULL id becomes 0.
    /// </summary>
    internal static LinkRealization GetLinkRealization( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

			IDataReader sqlReader = cmreader.Reader;

      LinkRealization linkRealization = new LinkRealization();

      try
      {
        linkRealization.ObjId = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        linkRealization.FIdSourceObject = Convert.ToInt64( CheckNull( sqlReader[ "fidsourceobject" ] ) );
        linkRealization.FIdDestinationObject = Convert.ToInt64( CheckNull( sqlReader[ "fiddestinationobject" ] ) );
        linkRealization.FIdLink = Convert.ToInt64( CheckNull( sqlReader[ "fidlink" ] ) );
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetLinkRealization. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }

      return linkRealization;
    }

    /// <summary>
    /// Reads columns by position rather than by name, so only the order of the query's select list
    /// matters: position 0 becomes the source changeset and position 1 the destination. Selecting
    /// them the other way round would silently reverse every merge link.
    /// </summary>
    public static MergeLink GetMergeLinkForConnections( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

			IDataReader sqlReader = cmreader.Reader;

      MergeLink mg = new MergeLink();
      //SrcChangesetId, DstChangesetId
      try
      {
        mg.SrcCsetId = Convert.ToInt64( CheckNull( sqlReader[ 0 ] ) );
        mg.DstCsetId = Convert.ToInt64( CheckNull( sqlReader[ 1 ] ) );
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetMergeLinkForConnections. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }

      return mg;
    }

    /// <summary>
    /// Also positional: columns 0 to 4 must be, in order, the id, the changeset id, the parent id,
    /// the branch id and the timestamp.
    /// </summary>
    public static object GetMergeChangesetForConnections(
      RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

      MergeChangeset result = new MergeChangeset();
      try
      {
        result.Id = cmreader.GetIntId( 0 );
        result.CsetId = cmreader.GetIntId( 1 );
        result.ParentId = cmreader.GetIntId( 2 );
        // Any parent id below -1 is collapsed to -1, so a stored -7 becomes -1, while -1 itself
        // and non-negative ids pass through unchanged.
        if ( result.ParentId < -1 )
          result.ParentId = -1;
        result.BranchId = cmreader.GetIntId( 3 );
        // The raw timestamp value is converted together with the connection's provider, and the
        // resulting DateTime's tick count is stored in an unsigned field.
        ProviderName providerName = cmreader.DataConnection.Provider;
        result.UtcTicks = (ulong) DataParam.GetTimeStamp(
          providerName, cmreader.Reader[ 4 ] ).Ticks;
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetMergeChangesetForConnections. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }

      return result;
    }

    /// <summary>
    /// Reads the id, name and changeset of a marker; GetMarkerInfo and GetMarkerExtendedInfo call
    /// it first and then read more columns from the same row.
    /// </summary>
    internal static Marker GetMarker( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;
			IDataReader sqlReader = cmreader.Reader;

      Marker mark = new Marker();

      try
      {
        mark.ObjId = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        mark.Name = (string) CheckNull( sqlReader[ "sname" ] );
        mark.FIdChangeset = Convert.ToInt64( CheckNull( sqlReader[ "fidchangeset" ] ) );
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetMarker. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
      return mark;
    }

    /// <summary>
    /// Reads the columns shared by repository objects. The timestamp is converted with the provider
    /// of the reader's connection. fidacl and fidowner are converted without CheckNull, so a NULL
    /// in either throws. GetRepObjectInfo wraps this method.
    /// </summary>
    internal static object GetRepObject( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;
			IDataReader sqlReader = cmreader.Reader;

      RepObject repObj = new RepObject();

      try
      {
        repObj.ObjId = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        repObj.Comment = (string) CheckNull( sqlReader[ "scomment" ] );
        repObj.Name = (string) CheckNull( sqlReader[ "sname" ] );
        repObj.TimeStamp = DataParam.GetTimeStamp(
          cmreader.DataConnection.Provider, sqlReader[ "dtimestamp" ] );
        repObj.Type = Convert.ToInt16( CheckNull( sqlReader[ "itype" ] ) );
        repObj.FIdAcl = Convert.ToInt64( sqlReader[ "fidacl" ] );
        repObj.FIdOwner = Convert.ToInt64( sqlReader[ "fidowner" ] );
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetRepObject. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }

      return repObj;
    }

    /// <summary>
    /// Maps a full revision row. Any NULL id, the size and the type become 0, and a NULL hash stays
    /// null.
    /// </summary>
    internal static Revision GetRevision( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;
			IDataReader sqlReader = cmreader.Reader;

      Revision rev = new Revision();

      try
      {
        rev.ObjId = Convert.ToInt64( CheckNull(sqlReader[ "iobjid" ] ) );
        rev.FIdBranch = Convert.ToInt64( CheckNull( sqlReader[ "fidbranch" ] ) );
        rev.FIdItem = Convert.ToInt64( CheckNull( sqlReader[ "fiditem" ] ) );
        rev.FIdChangeset = Convert.ToInt64( CheckNull( sqlReader[ "fidchangeset" ] ) );
        rev.FIdParentRevision = Convert.ToInt64( CheckNull( sqlReader[ "fidparentrevision" ] ) );
        // Parent ids below -1 are always folded to -1 here: a stored -3 reads as -1. There is no
        // option to keep the stored value, unlike GetRevisionInfo.
        if ( rev.FIdParentRevision < -1 )
          rev.FIdParentRevision = -1;
        rev.Size = Convert.ToInt64( CheckNull( sqlReader[ "isize" ] ) );
        rev.Hash = (string) CheckNull( sqlReader[ "shash" ] );
        rev.Type = Convert.ToInt16( CheckNull( sqlReader[ "itype" ] ) );
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetRevision. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
      return rev;
    }

    /// <summary>
    /// Maps the changeset row: its branch, root revision, numeric changeset id, parent id and
    /// completion flag.
    /// </summary>
    internal static Changeset GetChangeset( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;
			IDataReader sqlReader = cmreader.Reader;

      Changeset csChangeset = new Changeset();

      try
      {
        csChangeset.ObjId = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        csChangeset.FIdBranch = Convert.ToInt64( CheckNull( sqlReader[ "fidbranch" ] ) );
        csChangeset.FIdRootRevision = Convert.ToInt64( CheckNull( sqlReader[ "fidrootrevision" ] ) );
        csChangeset.IChangesetId = Convert.ToInt64( CheckNull( sqlReader[ "ichangesetid" ] ) );
        csChangeset.IParentId = Convert.ToInt64( CheckNull( sqlReader[ "iparentid" ] ) );

        // The as cast plus the null test make a NULL scomplete read as false instead of throwing;
        // a value starting with 'T' gives true, anything else false.
        string completeString = CheckNull( sqlReader[ "scomplete" ] ) as string;
        csChangeset.bIsComplete = ( completeString != null && completeString[ 0 ] == 'T' );
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetChangeset. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }

      return csChangeset;
    }

    /// <summary>
    /// Builds an SEID from a code string and a group flag whose first character 'T' means true. A
    /// NULL sgroup throws NullReferenceException, which is logged and rethrown. The object is
    /// returned from inside the try, so each path either returns or throws.
    /// </summary>
    internal static SEID GetSeid( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;
			IDataReader sqlReader = cmreader.Reader;

      try
      {
        string scode = (string) CheckNull( sqlReader[ "scode" ] );
				char sgroup = ( (string) CheckNull( sqlReader[ "sgroup" ] ) )[ 0 ];

        return new SEID(scode, sgroup == 'T');
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetWorkspaceRepository. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
    }

    /// <summary>
    /// Maps the row through GetRepObject and keeps only the comment, id, owner and timestamp,
    /// tagging the result with repId; the name, type and ACL that GetRepObject read are dropped.
    /// The null test covers a null reader, since GetRepObject returns null only then.
    /// </summary>
    internal static object GetRepObjectInfo(RepId repId, CmDataReader cmreader)
    {
      RepObject obj = (RepObject)GetRepObject( repId, cmreader );
      if (obj == null)
        return null;

      RepObjectInfo result = new RepObjectInfo();
      result.Comment = obj.Comment;
      result.Id = obj.ObjId;
      result.FIdOwner = obj.FIdOwner;
      result.UtcTimeStamp = obj.TimeStamp;
      result.RepId = repId;

      return result;
    }

    /// <summary>
    /// Default form: parent ids below -1 are clamped to -1.
    /// </summary>
    internal static ChangesetInfo GetChangesetInfo( RepId repId, CmDataReader cmreader )
    {
      return GetChangesetInfo(repId, cmreader, false);
    }

    /// <summary>
    /// Fills a ChangesetExtendedInfo through the same filler, which takes it as a ChangesetInfo.
    /// Parent ids are clamped. There is no null guard, so cmreader must be non-null.
    /// </summary>
    internal static ChangesetExtendedInfo GetChangesetInfoWithExtendedResult(RepId repId, CmDataReader cmreader )
    {
      ChangesetExtendedInfo result = new ChangesetExtendedInfo();
      FillChangesetInfo(repId, cmreader, result, false);
      return result;
    }

    /// <summary>
    /// With bPreserveReference true, parent ids below -1 are kept as stored; with false they become
    /// -1.
    /// </summary>
    internal static ChangesetInfo GetChangesetInfo(
      RepId repId, CmDataReader cmreader, bool bPreserveReference)
    {
      ChangesetInfo result = new ChangesetInfo();
      FillChangesetInfo(repId, cmreader, result, bPreserveReference);
      return result;
    }

    /// <summary>
    /// Shared by every changeset-info reader, so each variant maps the same columns in the same
    /// way. It has no null guard and no try/catch: cmreader must be non-null, and conversion errors
    /// reach the caller without being logged here.
    /// </summary>
    static void FillChangesetInfo(
      RepId repId, CmDataReader cmreader, ChangesetInfo result, bool bPreserveReference)
    {
      IDataReader sqlReader = cmreader.Reader;

      result.RepId = repId;
      result.Id = Convert.ToInt64(CheckNull(sqlReader["iobjid"]));
      result.Comment = (string) CheckNull( sqlReader[ "scomment" ] );
      result.ChangesetId = Convert.ToInt64( CheckNull( sqlReader[ "ichangesetid" ] ) );
      result.ParentId = Convert.ToInt64( CheckNull( sqlReader[ "iparentid" ] ) );
      // Clamping happens only when references are not preserved. With bPreserveReference false, a
      // stored -12 becomes -1; with true it stays -12. Values of -1 and above are never changed.
      // GetRevisionInfo treats the preserved case differently and turns the value positive.
      if ( !bPreserveReference && result.ParentId < -1 )
        result.ParentId = -1;
      string completeString = CheckNull( sqlReader[ "scomplete" ] ) as string;
      result.bIsComplete = ( completeString != null && completeString[ 0 ] == 'T' );
      result.BranchId = Convert.ToInt64( CheckNull( sqlReader[ "fidbranch" ] ) );
      result.RootRevId = Convert.ToInt64( CheckNull( sqlReader[ "fidrootrevision" ] ) );
      // fidowner, fidacl and the two GUID halves below are converted without CheckNull, so the
      // query must supply non-NULL values for all of them.
      result.FIdOwner = Convert.ToInt64( sqlReader[ "fidowner" ] );
      result.FIdAcl = Convert.ToInt64( sqlReader[ "fidacl" ] );
      result.UtcTimeStamp = DataParam.GetTimeStamp(
        cmreader.DataConnection.Provider, sqlReader[ "dtimestamp" ] );

      long iguidhigh = Convert.ToInt64( sqlReader[ "iguidhigh" ] );
      long iguidlow = Convert.ToInt64( sqlReader[ "iguidlow" ] );
      result.GUID = GUIDStorer.GuidFromLongs( iguidhigh, iguidlow );
    }

    /// <summary>
    /// Fills a ReplicatedChangesetInfo through the shared filler with parent ids clamped to -1.
    /// cmreader must be non-null.
    /// </summary>
    internal static object GetReplicatedChangesetInfo(
      RepId repId, CmDataReader cmreader)
    {
      ReplicatedChangesetInfo result = new ReplicatedChangesetInfo();
      FillChangesetInfo(repId, cmreader, result, false);
      return result;
    }

    /// <summary>
    /// Discards the returned object, so the only lasting effect is on the RevisionInfo that
    /// revProvider hands out for this row's id. If the provider returns null, a new object is built
    /// and then dropped.
    /// </summary>
    internal static void GetRevisionInfo( RepId repId, CmDataReader cmreader,
      IRevisionObjectProvider revProvider )
    {
      GetRevisionInfo(repId, cmreader, false, revProvider);
    }

    /// <summary>
    /// No provider, so a new RevisionInfo is always created. Parent ids below -1 become -1.
    /// </summary>
    internal static RevisionInfo GetRevisionInfo( RepId repId, CmDataReader cmreader )
    {
        return GetRevisionInfo(repId, cmreader, false, null);
    }

    /// <summary>
    /// No provider. bPreserveReference decides whether parent ids below -1 become their absolute
    /// value or -1.
    /// </summary>
    internal static object GetRevisionInfo( RepId repId, CmDataReader cmreader,
      bool bPreserveReference )
    {
        return GetRevisionInfo(repId, cmreader, bPreserveReference, null);
    }

    /// <summary>
    /// All four overloads end here. Column ordinals are cached on the reader through
    /// RevisionInfoIndexer, so that for each row after the first the fields are read by ordinal and
    /// no column name is looked up again.
    /// </summary>
    private static RevisionInfo GetRevisionInfo(RepId repId, CmDataReader cmreader,
      bool bPreserveReference, IRevisionObjectProvider revProvider)
    {
      if ( cmreader == null )
        return null;

      // The indexer is kept on the reader under the revInfo key. When there is no entry yet, or
      // the entry is of another type, the as cast yields null; a new indexer is then initialized
      // from this reader's schema and stored, so later calls with this reader can fetch it again.
      RevisionInfoIndexer indexer = cmreader.GetIndexer(
        CmDataReader.Indexers.revInfo ) as RevisionInfoIndexer;
      if ( indexer == null )
      {
        indexer = new RevisionInfoIndexer();
        indexer.Initialize( cmreader );
        cmreader.SetIndexer( CmDataReader.Indexers.revInfo, indexer );
      }

      // The id is read first because it is the key passed to the provider.
      long revisionId = cmreader.GetIntId( indexer.iobjidIndex );
      RevisionInfo result = null;
      // When the provider knows this id, its existing object is overwritten field by field and
      // returned, so any other holder of that reference sees the new values. Otherwise a new
      // object is created.
      if ( revProvider != null )
        result = revProvider.GetRevisionInfo( revisionId );
      if ( result == null )
        result = new RevisionInfo();

      result.Id = revisionId;
      // Size and type are read through the typed IDataReader getters rather than through Convert
      // and CheckNull, so they depend on the provider accepting these columns as Int64 and Int16.
      result.Size = cmreader.Reader.GetInt64( indexer.isizeIndex );
      result.ItemId = cmreader.GetIntId( indexer.fiditemIndex );
      result.ParentId = cmreader.GetIntId( indexer.fidparentrevisionIndex );
      // Parent ids below -1 are either turned positive when bPreserveReference is set or collapsed
      // to -1 otherwise: a stored -42 becomes 42 in the first case and -1 in the second. Values of
      // -1 and above pass through unchanged.
      if ( result.ParentId < -1 )
        result.ParentId = ( bPreserveReference ) ? Math.Abs( result.ParentId ) : -1;
      result.BranchId = cmreader.GetIntId( indexer.fidbranchIndex );
      // Convert.ToString after CheckNull lets a NULL hash through without throwing.
      result.Hash = Convert.ToString( CheckNull( cmreader.Reader[ indexer.shashIndex ] ) );
      result.Changeset = cmreader.GetIntId( indexer.fidchangesetIndex );
      result.RepId = repId;
      result.Type = (EnumRevisionType) cmreader.Reader.GetInt16( indexer.itypeIndex );
      // scommentIndex stays -1 when the result set has no scomment column, so queries without
      // comments can share this mapper. In that case Comment is left untouched, which for an
      // object supplied by the provider means it keeps its previous comment.
      if ( indexer.scommentIndex != -1 )
      {
        result.Comment = Convert.ToString(
          CheckNull( cmreader.Reader[ indexer.scommentIndex ] ) );
      }
      result.UtcTimeStamp = DataParam.GetTimeStamp(
        cmreader.DataConnection.Provider, cmreader.Reader[ indexer.dtimestampIndex ] );
      result.FIdOwner = cmreader.GetIntId( indexer.fidownerIndex );
      result.FIdAcl = cmreader.GetIntId( indexer.fidaclIndex );
      return result;
    }

    /// <summary>
    /// Maps the id and type through GetItem, then reads the timestamp and owner from the same row;
    /// a null reader yields null. The cast to EnumItemType does no range check, so an unlisted
    /// number passes through as is.
    /// </summary>
    internal static ItemInfo GetItemInfo( RepId repId, CmDataReader cmreader )
    {
      Item item = GetItem( repId, cmreader ) as Item;
      if ( item == null )
        return null;

      IDataReader sqlReader = cmreader.Reader;

      ItemInfo result = new ItemInfo();
      result.Id = item.ObjId;
      result.RepId = repId;
      result.Type = (EnumItemType) item.Type;
      result.UtcTimeStamp = DataParam.GetTimeStamp(
        cmreader.DataConnection.Provider, sqlReader[ "dtimestamp" ] );
      result.FIdOwner = Convert.ToInt64( sqlReader[ "fidowner" ] );

      return result;
    }

    /// <summary>
    /// Maps the core columns through GetBranch and then adds comment, timestamp, owner, GUID and
    /// ACL from the same row. Changeset takes the branch's ichangesetid value. owner, GUID halves
    /// and ACL must not be NULL.
    /// </summary>
    internal static BranchInfo GetBranchInfo( RepId repId, CmDataReader cmreader )
    {
      Branch branch = GetBranch( repId, cmreader );
      if ( branch == null )
        return null;

      BranchInfo result = new BranchInfo();
      result.Id = branch.ObjId;
      result.Name = branch.Name;
      result.ParentBranch = branch.FIdParent;
      result.RepId = repId;
      result.Changeset = branch.IChangesetId;

      IDataReader sqlReader = cmreader.Reader;
      result.Comment = (string) CheckNull( sqlReader[ "scomment" ] );
      result.UtcTimeStamp = DataParam.GetTimeStamp(
        cmreader.DataConnection.Provider, sqlReader[ "dtimestamp" ] );
      result.FIdOwner = Convert.ToInt64( sqlReader[ "fidowner" ] );
      var iguidhigh = Convert.ToInt64( cmreader.Reader[ "iguidhigh" ] );
      var iguidlow = Convert.ToInt64( cmreader.Reader[ "iguidlow" ] );
      result.GUID = GUIDStorer.GuidFromLongs( iguidhigh, iguidlow );
      result.FIdAcl = Convert.ToInt64( cmreader.Reader[ "fidacl" ] );

      return result;
    }

    /// <summary>
    /// Reads branch columns directly instead of going through GetBranch and skips the GUID and ACL,
    /// so the query can leave out ssmart, ichangesetid, iguidhigh, iguidlow and fidacl. There is no
    /// null guard, so cmreader must be non-null.
    /// </summary>
    internal static ServerSyncBranchInfo GetServerSyncBranchInfoWithoutGuid(
      RepId repId, CmDataReader cmreader )
    {
      ServerSyncBranchInfo result = new ServerSyncBranchInfo();
      IDataReader sqlReader = cmreader.Reader;
      result.Id = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
      result.Name = (string) CheckNull( sqlReader[ "sname" ] );
      result.ParentBranch = Convert.ToInt64( CheckNull( sqlReader[ "fidparent" ] ) );
      result.Comment = (string) CheckNull( sqlReader[ "scomment" ] );
      result.FIdOwner = Convert.ToInt64( sqlReader[ "fidowner" ] );
      result.UtcTimeStamp = DataParam.GetTimeStamp(
        cmreader.DataConnection.Provider, sqlReader[ "dtimestamp" ] );
      return result;
    }

    /// <summary>
    /// Maps the core marker columns through GetMarker, then fills comment, timestamp, owner and ACL
    /// through the shared filler. A null reader gives null.
    /// </summary>
    internal static MarkerInfo GetMarkerInfo( RepId repId, CmDataReader cmreader )
    {
      Marker mark = GetMarker( repId, cmreader );

      if ( mark == null )
        return null;

      MarkerInfo result = new MarkerInfo();
      FillMarkerInfo(repId, cmreader, result, mark);
            return result;
    }

        /// <summary>
        /// Same as GetMarkerInfo plus the marker's GUID and branch. Both GUID halves and fidbranch
        /// are converted without CheckNull, so none of them may be NULL.
        /// </summary>
        internal static MarkerExtendedInfo GetMarkerExtendedInfo(RepId repId, CmDataReader cmreader)
        {
			Marker mark = GetMarker(repId, cmreader);

			if (mark == null)
				return null;

			MarkerExtendedInfo result = new MarkerExtendedInfo();
            FillMarkerInfo(repId, cmreader, result, mark);

			IDataReader sqlReader = cmreader.Reader;

			var iguidhigh = Convert.ToInt64(sqlReader["iguidhigh"]);
			var iguidlow = Convert.ToInt64(sqlReader["iguidlow"]);
			result.GUID = GUIDStorer.GuidFromLongs(iguidhigh, iguidlow);

			result.BranchId = Convert.ToInt64(sqlReader["fidbranch"]);

			return result;
        }

        /// <summary>
        /// Shared by both marker readers; it takes the base MarkerInfo so that the extended type
        /// can be filled by the same code. mk must have been read from the same row as cmreader.
        /// </summary>
        private static void FillMarkerInfo(RepId repId, CmDataReader cmreader, MarkerInfo result, Marker mk)
        {
            result.Id = mk.ObjId;
            result.Name = mk.Name;
            result.RepId = repId;
            result.Changeset = mk.FIdChangeset;
            IDataReader sqlReader = cmreader.Reader;
            result.Comment = (string)CheckNull(sqlReader["scomment"]);
            result.UtcTimeStamp = DataParam.GetTimeStamp(
                cmreader.DataConnection.Provider, sqlReader["dtimestamp"]);
            result.FIdOwner = Convert.ToInt64(sqlReader["fidowner"]);
            result.FIdAcl = Convert.ToInt64(sqlReader["fidacl"]);
        }

        /// <summary>
        /// Maps the id and name through GetAttribute, then reads comment, timestamp, GUID and owner
        /// from the same row. A null reader gives null.
        /// </summary>
        internal static AttributeInfo GetAttributeInfo( RepId repId, CmDataReader cmreader )
    {
      CMAttribute attr = GetAttribute(repId, cmreader) as CMAttribute;
      if (attr == null)
        return null;

      AttributeInfo result = new AttributeInfo();
      result.Id = attr.ObjId;
      result.Name = attr.Name;
      result.RepId = repId;

      IDataReader sqlReader = cmreader.Reader;

      result.Comment = (string) CheckNull( sqlReader[ "scomment" ] );
      result.UtcTimeStamp = DataParam.GetTimeStamp(
        cmreader.DataConnection.Provider, sqlReader[ "dtimestamp" ] );
      var iguidhigh = Convert.ToInt64( sqlReader[ "iguidhigh" ] );
      var iguidlow = Convert.ToInt64( sqlReader[ "iguidlow" ] );
      result.GUID = GUIDStorer.GuidFromLongs( iguidhigh, iguidlow );
      result.FIdOwner = Convert.ToInt64( sqlReader[ "fidowner" ] );

      return result;
    }

    /// <summary>
    /// Returns only the value column of the current row. There is no null guard, so cmreader must
    /// be non-null; a NULL svalue does not throw.
    /// </summary>
    internal static String GetAttributeValue( RepId repId, CmDataReader cmreader )
    {
      IDataReader sqlReader = cmreader.Reader;
      return Convert.ToString( CheckNull( sqlReader[ "svalue" ] ) );
    }

    /// <summary>
    /// Maps the id and name through GetLink and adds comment, timestamp, GUID and owner. The GUID
    /// halves and owner must not be NULL.
    /// </summary>
    internal static LinkInfo GetLinkInfo( RepId repId, CmDataReader cmreader )
    {
      Link lnk = GetLink( repId, cmreader );
      if ( lnk == null )
        return null;

      LinkInfo result = new LinkInfo();
      result.Id = lnk.ObjId;
      result.Name = lnk.Name;
      result.RepId = repId;

      IDataReader sqlReader = cmreader.Reader;

      result.Comment = (string) CheckNull( sqlReader[ "scomment" ] );
      result.UtcTimeStamp = DataParam.GetTimeStamp(
        cmreader.DataConnection.Provider, sqlReader[ "dtimestamp" ] );
      var iguidhigh = Convert.ToInt64( cmreader.Reader[ "iguidhigh" ] );
      var iguidlow = Convert.ToInt64( cmreader.Reader[ "iguidlow" ] );
      result.GUID = GUIDStorer.GuidFromLongs( iguidhigh, iguidlow );
      result.FIdOwner = Convert.ToInt64( sqlReader[ "fidowner" ] );

      return result;
    }

    /// <summary>
    /// Fills a plain link realization through the shared filler; a null reader gives null.
    /// </summary>
    internal static LinkRealizationInfo GetLinkRealizationInfo( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

      LinkRealizationInfo result = new LinkRealizationInfo();
      FillLinkRealizationInfo(repId, cmreader, result);

      return result;
    }

    /// <summary>
    /// Fills a MergeLinkRealizationInfo through the same filler, which accepts it as a
    /// LinkRealizationInfo.
    /// </summary>
    internal static MergeLinkRealizationInfo GetMergeLinkRealizationInfo( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

      MergeLinkRealizationInfo result = new MergeLinkRealizationInfo();
      FillLinkRealizationInfo(repId, cmreader, result);

      return result;
    }

    /// <summary>
    /// Shared by both link-realization readers, so the row must carry the realization columns
    /// together with the link definition's name in sname.
    /// </summary>
    private static void FillLinkRealizationInfo( RepId repId, CmDataReader cmreader, LinkRealizationInfo result)
    {
      result.RepId = repId;

      // Source and destination are fresh RepObjectInfo objects; only their Id is filled below.
      result.SourceObject = new RepObjectInfo();
      result.DestinationObject = new RepObjectInfo();

      IDataReader sqlReader = cmreader.Reader;
      try
      {
        result.Id = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        result.FIdOwner = Convert.ToInt64( sqlReader[ "fidowner" ] );
        result.Comment = Convert.ToString( CheckNull( sqlReader[ "scomment" ] ) );
        result.UtcTimeStamp = DataParam.GetTimeStamp(
          cmreader.DataConnection.Provider, sqlReader[ "dtimestamp" ] );
        result.SourceObject.Id = Convert.ToInt64( CheckNull( sqlReader[ "fidsourceobject" ] ) );
        result.DestinationObject.Id = Convert.ToInt64( CheckNull( sqlReader[ "fiddestinationobject" ] ) );
        result.LinkName = Convert.ToString( CheckNull( sqlReader[ "sname" ] ) );
        result.IdLink = Convert.ToInt64( CheckNull( sqlReader[ "fidlink" ] ) );
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetLinkRealization. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
    }

    /// <summary>
    /// Maps an attribute value together with its metadata and the attribute's name from sname.
    /// SourceObject is a fresh RepObjectInfo with only its Id set. A null reader gives null.
    /// </summary>
    internal static AttributeRealizationInfo GetAttributeRealizationInfo( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

      AttributeRealizationInfo result = new AttributeRealizationInfo();
      result.RepId = repId;

      result.SourceObject = new RepObjectInfo();

      IDataReader sqlReader = cmreader.Reader;

      try
      {
        result.Id = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        result.FIdOwner = Convert.ToInt64( sqlReader[ "fidowner" ] );
        result.Comment = Convert.ToString( CheckNull( sqlReader[ "scomment" ] ) );
        result.UtcTimeStamp = DataParam.GetTimeStamp(
          cmreader.DataConnection.Provider, sqlReader[ "dtimestamp" ] );
        result.SourceObject.Id = Convert.ToInt64( CheckNull( sqlReader[ "fidsourceobject" ] ) );
        result.Value = Convert.ToString( CheckNull( sqlReader[ "svalue" ] ) );
        result.AttributeName = Convert.ToString( CheckNull( sqlReader[ "sname" ] ) );
        result.IdAttribute = Convert.ToInt64( CheckNull( sqlReader[ "fidattribute" ] ) );
        return result;
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetAttributeRealization. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
    }

    /// <summary>
    /// Reads one move record: the moved item, the source and destination directory revisions, and
    /// the paths on each side. NULL ids become 0.
    /// </summary>
    internal static object GetMoveRealization( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

      MoveRealization result = new MoveRealization();

      IDataReader sqlReader = cmreader.Reader;

      try
      {
        result.ObjId = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        result.FIdItem = Convert.ToInt64( CheckNull( sqlReader[ "fiditem" ] ) );
        result.FIdSourceDirectoryRevision = Convert.ToInt64( CheckNull( sqlReader[ "fidsourcedirrev" ] ) );
        result.SourceCMPath = Convert.ToString( CheckNull( sqlReader[ "ssourcecmpath" ] ) );
        result.FIdDestinationDirectoryRevision = Convert.ToInt64( CheckNull( sqlReader[ "fiddestinationdirrev" ] ) );
        result.DestinationCMPath = Convert.ToString( CheckNull( sqlReader[ "sdestinationcmpath" ] ) );
        return result;
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetMoveRealization. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
    }

    /// <summary>
    /// Maps a removal record. The row's source path and source directory revision columns fill
    /// CmPath and DirRev; DirRev is a fresh RevisionInfo with only its Id set.
    /// </summary>
    internal static RemovedRealizationInfo GetRemovedRealizationInfo( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

      RemovedRealizationInfo result = new RemovedRealizationInfo();
      result.RepId = repId;
      result.DirRev = new RevisionInfo();

      IDataReader sqlReader = cmreader.Reader;

      try
      {
        result.Id = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        result.FIdOwner = Convert.ToInt64( CheckNull( sqlReader[ "fidowner" ] ) );
        result.Comment = Convert.ToString( CheckNull( sqlReader[ "scomment" ] ) );
        result.UtcTimeStamp = DataParam.GetTimeStamp(
            cmreader.DataConnection.Provider, sqlReader[ "dtimestamp" ] );
        result.CmPath = Convert.ToString( CheckNull( sqlReader[ "ssourcecmpath" ] ) );
        result.ItemId = Convert.ToInt64( CheckNull( sqlReader[ "fiditem" ] ) );
        result.DirRev.Id = Convert.ToInt64( CheckNull( sqlReader[ "fidsourcedirrev" ] ) );
        return result;
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetRemoveRealizationInfo. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
    }

    /// <summary>
    /// Maps a move record with metadata. SrcDirRev and DstDirRev are fresh RevisionInfo objects
    /// holding only the directory revision ids read from the row.
    /// </summary>
    internal static MoveRealizationInfo GetMoveRealizationInfo( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

      MoveRealizationInfo result = new MoveRealizationInfo();
      result.RepId = repId;
      result.SrcDirRev = new RevisionInfo();
      result.DstDirRev = new RevisionInfo();

      IDataReader sqlReader = cmreader.Reader;

      try
      {
        result.Id = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        result.FIdOwner = Convert.ToInt64( CheckNull( sqlReader[ "fidowner" ] ) );
        result.Comment = Convert.ToString( CheckNull( sqlReader[ "scomment" ] ) );
        result.UtcTimeStamp = DataParam.GetTimeStamp(
            cmreader.DataConnection.Provider, sqlReader[ "dtimestamp" ] );
        result.ItemId = Convert.ToInt64( CheckNull( sqlReader[ "fiditem" ] ) );
        result.SrcCmPath = Convert.ToString( CheckNull( sqlReader[ "ssourcecmpath" ] ) );
        result.SrcDirRev.Id = Convert.ToInt64( CheckNull( sqlReader[ "fidsourcedirrev" ] ) );
        result.DstCmPath = Convert.ToString( CheckNull( sqlReader[ "sdestinationcmpath" ] ) );
        result.DstDirRev.Id = Convert.ToInt64( CheckNull( sqlReader[ "fiddestinationdirrev" ] ) );
        return result;
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetMoveRealizationInfo. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
    }

    /// <summary>
    /// Reads a replication source: its id, server, repository name and GUID. Unlike the other GUID
    /// readers, both halves go through CheckNull, so NULL halves become 0 instead of throwing.
    /// </summary>
    internal static ReplicationSourceInfo GetReplicationSourceInfo(
      RepId repId, CmDataReader cmreader)
    {
      if (cmreader == null)
        return null;

      ReplicationSourceInfo info = new ReplicationSourceInfo();

      IDataReader sqlReader = cmreader.Reader;

      try
      {
        info.Id = Convert.ToInt64(CheckNull(sqlReader["iobjid"]));
        info.Server = Convert.ToString(CheckNull(sqlReader["sserver"]));
        info.RepositoryName = Convert.ToString(CheckNull(sqlReader["srepository"]));

        long iguidhigh = Convert.ToInt64(CheckNull(sqlReader["iguidhigh"]));
        long iguidlow = Convert.ToInt64(CheckNull(sqlReader["iguidlow"]));
        // When both halves are 0, including the case where both were NULL, the GUID is set to
        // Guid.Empty directly instead of being built by GuidFromLongs.
        if (iguidhigh == 0 && iguidlow == 0)
        {
          info.GUID = Guid.Empty;
        }
        else
        {
          info.GUID = GUIDStorer.GuidFromLongs(iguidhigh, iguidlow);
        }
        return info;
      }
      catch (Exception ex)
      {
        mLog.ErrorFormat( "Error in GetReplicationSourceInfo. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
    }

    /// <summary>
    /// Maps a replication log entry and its source from one joined row. The entry's own id comes
    /// from logiobjid because iobjid on the same row is read as the source id by
    /// GetReplicationSourceInfo.
    /// </summary>
    internal static ReplicationLogEntryInfo GetReplicationLogInfo(RepId repId, CmDataReader cmreader)
    {
      if (cmreader == null)
        return null;

      ReplicationLogEntryInfo info = new ReplicationLogEntryInfo();

      IDataReader sqlReader = cmreader.Reader;

      try
      {
        info.Id = Convert.ToInt64(CheckNull(sqlReader["logiobjid"]));
        info.UtcTimeStamp = DataParam.GetTimeStamp(
            cmreader.DataConnection.Provider, sqlReader[ "dtimestamp" ]);

        info.FIdOwner = Convert.ToInt64(CheckNull(sqlReader["fidowner"]));
        string package = CheckNull(sqlReader["spackage"]) as string;
        // A NULL spackage reads as false; a value starting with 'T' gives true.
        info.bPackage = (package != null && package[0] == 'T');

        // Reuses the same reader and row, so the query must also select iobjid, sserver,
        // srepository and both GUID halves of the source.
        info.Source = GetReplicationSourceInfo(repId, cmreader);

        return info;
      }
      catch (Exception ex)
      {
        mLog.ErrorFormat( "Error in GetReplicationLogInfo. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
    }

    /// <summary>
    /// Maps a trigger row. It takes no repository id, so the result carries none. Position, type
    /// and event type become 0 on NULL.
    /// </summary>
    internal static object GetTriggerInfo( CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

      TriggerInfo result = new TriggerInfo();

      IDataReader sqlReader = cmreader.Reader;

      try
      {
        result.Id = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        result.Position = Convert.ToInt32( CheckNull( sqlReader[ "iposition" ] ) );
        result.Name = Convert.ToString( CheckNull( sqlReader[ "sname" ] ) );
        // Both type columns are cast to their enums without range checks, so an unlisted number
        // passes through unchanged.
        result.Type = (EnumTriggerType) Convert.ToInt16( CheckNull( sqlReader[ "itype" ] ) );
        result.EventType = (EnumTriggerEventType) Convert.ToInt16( CheckNull( sqlReader[ "isubtype" ] ) );
        result.Path = Convert.ToString( CheckNull( sqlReader[ "spath" ] ) );
        result.Filter = Convert.ToString( CheckNull( sqlReader[ "sfilter" ] ) );
        result.FIdOwner = Convert.ToInt64( CheckNull( sqlReader[ "fidowner" ] ) );
          Convert.ToInt64(CheckNull(sqlReader["fidacl"]));
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetTrigger. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }

      return result;
    }

    /// <summary>
    /// Maps a review with its metadata. The numeric target type is cast to ObjectType without a
    /// range check, and the modified time is converted with the connection's provider just like the
    /// creation time.
    /// </summary>
    internal static ReviewInfo GetReviewInfo( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

      IDataReader sqlReader = cmreader.Reader;

      ReviewInfo result = new ReviewInfo();

      try
      {
        result.RepId = repId;
        result.Id = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        result.FIdOwner = Convert.ToInt64( CheckNull( sqlReader[ "fidowner" ] ) );
        result.UtcTimeStamp = DataParam.GetTimeStamp(
            cmreader.DataConnection.Provider, sqlReader[ "dtimestamp" ] );
        result.Comment = Convert.ToString( CheckNull( sqlReader[ "scomment" ] ) );
        result.Title = (string) CheckNull( sqlReader[ "stitle" ] );
        result.FIdAcl = Convert.ToInt64( CheckNull( sqlReader[ "fidacl" ] ) );
        result.TargetId = Convert.ToInt64( CheckNull( sqlReader[ "fidtarget" ] ) );
        result.StatusId = Convert.ToInt32( CheckNull( sqlReader[ "istatus" ] ) );
        int targetType = Convert.ToInt32( CheckNull( sqlReader[ "itargettype" ] ) );
        result.TargetType = (ObjectType) targetType;
        result.UtcModifiedTimeStamp = DataParam.GetTimeStamp(
            cmreader.DataConnection.Provider, sqlReader[ "dmodified" ] );
        return result;
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetReview. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
    }

    /// <summary>
    /// Maps the review columns without owner, comment or creation time; TargetType stays a plain
    /// int here, whereas GetReviewInfo casts it to ObjectType.
    /// </summary>
    internal static Review GetReview( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

      IDataReader sqlReader = cmreader.Reader;

      Review rev = new Review();

      try
      {
        rev.ObjId = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        rev.Title = (string) CheckNull( sqlReader[ "stitle" ] );
        rev.FIdTarget = Convert.ToInt64( CheckNull( sqlReader[ "fidtarget" ] ) );
        rev.Status = Convert.ToInt32( CheckNull( sqlReader[ "istatus" ] ) );
        rev.TargetType = Convert.ToInt32( CheckNull( sqlReader[ "itargettype" ] ) );
        rev.ModifiedTimeStamp = DataParam.GetTimeStamp(
            cmreader.DataConnection.Provider, sqlReader[ "dmodified" ] );
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetReview. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }

      return rev;
    }

    /// <summary>
    /// Maps a review comment with its metadata and the review and revision it belongs to. NULL ids
    /// become 0.
    /// </summary>
    internal static ReviewCommentInfo GetReviewCommentInfo( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

      IDataReader sqlReader = cmreader.Reader;

      ReviewCommentInfo result = new ReviewCommentInfo();

      try
      {
        result.RepId = repId;
        result.Id = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        result.FIdOwner = Convert.ToInt64( CheckNull( sqlReader[ "fidowner" ] ) );
        result.UtcTimeStamp = DataParam.GetTimeStamp(
            cmreader.DataConnection.Provider, sqlReader[ "dtimestamp" ] );
        result.Comment = Convert.ToString( CheckNull( sqlReader[ "scomment" ] ) );
        result.LocationSpec = (string) CheckNull( sqlReader[ "slocationspec" ] );
        result.ReviewId = Convert.ToInt64( CheckNull( sqlReader[ "fidreview" ] ) );
        result.RevisionId = Convert.ToInt64( CheckNull( sqlReader[ "fidrevision" ] ) );        
        return result;
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetReviewComment. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
    }

    /// <summary>
    /// Maps a code review comment with its GUID, type, parent comment and the changesets it refers
    /// to. The GUID halves are converted without CheckNull, so they must not be NULL; the other ids
    /// become 0 on NULL.
    /// </summary>
    internal static CodeReviewCommentInfo GetCodeReviewCommentInfo( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

      IDataReader sqlReader = cmreader.Reader;

      CodeReviewCommentInfo result = new CodeReviewCommentInfo();

      try
      {
        result.RepId = repId;
        result.Id = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        result.FIdOwner = Convert.ToInt64( CheckNull( sqlReader[ "fidowner" ] ) );
        result.UtcTimeStamp = DataParam.GetTimeStamp(
            cmreader.DataConnection.Provider, sqlReader[ "dtimestamp" ] );
        result.Comment = Convert.ToString( CheckNull( sqlReader[ "scomment" ] ) );
        var iguidhigh = Convert.ToInt64( cmreader.Reader[ "iguidhigh" ] );
        var iguidlow = Convert.ToInt64( cmreader.Reader[ "iguidlow" ] );
        result.GUID = GUIDStorer.GuidFromLongs( iguidhigh, iguidlow );
        result.LocationSpec = (string) CheckNull( sqlReader[ "slocationspec" ] );
        result.ReviewId = Convert.ToInt64( CheckNull( sqlReader[ "fidreview" ] ) );
        result.RevisionId = Convert.ToInt64( CheckNull( sqlReader[ "fidrevision" ] ) );
        // itype is read as a 16-bit number and cast to byte before the enum conversion; a NULL
        // gives 0.
        result.Type = (CodeReviewCommentType) (byte) Convert.ToInt16( CheckNull( sqlReader[ "itype" ] ) ) ;
        result.ParentCommentId = Convert.ToInt64( CheckNull( sqlReader[ "fidparentcomment" ] ) );
        result.ChangesetId = Convert.ToInt64( CheckNull( sqlReader[ "fidchangeset" ] ) );
        result.AppliedInChangesetId = Convert.ToInt64( CheckNull( sqlReader[ "fidappliedinchangeset" ] ) );
        return result;
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetReviewComment. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
    }

    /// <summary>
    /// Reads the comment row columns needed by ReviewComment: its id, location, review and
    /// revision. Owner, timestamp and text are not read.
    /// </summary>
    internal static object GetReviewCommentForReplica( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

      IDataReader sqlReader = cmreader.Reader;

      ReviewComment revComment = new ReviewComment();

      try
      {
        revComment.ObjId = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        revComment.LocationSpec = (string) CheckNull( sqlReader[ "slocationspec" ] );
        revComment.FIdReview = Convert.ToInt64( CheckNull( sqlReader[ "fidreview" ] ) );
        revComment.FIdRevision = Convert.ToInt64( CheckNull( sqlReader[ "fidrevision" ] ) );        
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetReviewComment. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }

      return revComment;
    }

    /// <summary>
    /// Maps a secured path with its path, tag, ACL and metadata. NULL path or tag do not throw.
    /// </summary>
    internal static ExtendedSecuredPathInfo GetSecuredPathInfo( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

      IDataReader sqlReader = cmreader.Reader;

      ExtendedSecuredPathInfo result = new ExtendedSecuredPathInfo();

      try
      {
        result.RepId = repId;
        result.Id = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        result.FIdOwner = Convert.ToInt64( CheckNull( sqlReader[ "fidowner" ] ) );
        result.UtcTimeStamp = DataParam.GetTimeStamp(
            cmreader.DataConnection.Provider, sqlReader[ "dtimestamp" ] );
        result.FIdAcl = Convert.ToInt64( CheckNull( sqlReader[ "fidacl" ] ) );
        result.Path = Convert.ToString( CheckNull (sqlReader[ "spath" ] ) );
        result.Tag = Convert.ToString( CheckNull( sqlReader[ "stag" ] ) );
        return result;
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetSecuredPathInfo. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
    }

    /// <summary>
    /// Builds one secured-path-to-branch entry from three ids; the entry id comes from
    /// ibranchentryid, not iobjid. NULL ids become 0.
    /// </summary>
    internal static SecuredPathBranchEntry GetSecuredPathBranchEntries( RepId repId, CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

      IDataReader sqlReader = cmreader.Reader;

      try
      {
        long id = Convert.ToInt64( CheckNull( sqlReader[ "ibranchentryid" ] ) );
        long securedPathId = Convert.ToInt64( CheckNull( sqlReader[ "fidsecuredpath" ] ) );
        long branchId = Convert.ToInt64( CheckNull( sqlReader[ "fidbranch" ] ) );
        return new SecuredPathBranchEntry( id, securedPathId, branchId );
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetSecuredPathBranchEntries. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
    }

    /// <summary>
    /// Maps a revision merge row. The link realization id goes into a fresh
    /// MergeLinkRealizationInfo that holds only that Id. No repository id is needed.
    /// </summary>
    internal static RevisionMerge GetRevisionMerge( CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

      IDataReader sqlReader = cmreader.Reader;

      try
      {
        RevisionMerge result = new RevisionMerge();

        result.SrcRevId = Convert.ToInt64( CheckNull( sqlReader[ "fidsourcerevision" ] ) );
        result.DstRevId = Convert.ToInt64( CheckNull( sqlReader[ "fiddestinationrevision" ] ) );
        result.Type = (MergeChangeType) Convert.ToInt16( CheckNull( sqlReader[ "itype" ] ) );
        result.Link = new MergeLinkRealizationInfo();
        result.Link.Id = Convert.ToInt64( CheckNull( sqlReader[ "fidlinkrealization" ] ) );
        return result;
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetRevisionMerge. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
    }

    /// <summary>
    /// Reads the same merge columns as GetRevisionMerge plus the destination changeset, keeping the
    /// type as a raw number and the link realization as a plain id.
    /// </summary>
    internal static RevisionMergeData GetRevisionMergeData( CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

      IDataReader sqlReader = cmreader.Reader;

      try
      {
        RevisionMergeData result = new RevisionMergeData();

        result.SourceRevisionId = Convert.ToInt64( CheckNull(sqlReader["fidsourcerevision"]));
        result.DestinationRevisionId = Convert.ToInt64( CheckNull(
            sqlReader["fiddestinationrevision"]));
        result.Type = Convert.ToInt16( CheckNull(sqlReader["itype"]));
        result.LinkRealizationId = Convert.ToInt64(CheckNull(sqlReader["fidlinkrealization"]));
        result.DestinationChangesetId = Convert.ToInt64(
            CheckNull(sqlReader["fiddestinationchangeset"]));

        return result;
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetRevisionMergeData. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
    }

    /// <summary>
    /// Returns the first column of the row as an id through GetIntId, boxed as object. repId is
    /// unused and there is no null guard.
    /// </summary>
    internal static object GetObjectId( RepId repId, CmDataReader cmreader )
    {
      return cmreader.GetIntId( 0 );
    }

    /// <summary>
    /// Same columns as GetRevisionMerge, with the type left numeric and the link realization kept
    /// as a plain id.
    /// </summary>
    internal static ReplicatedRevisionMerge GetReplicatedRevisionMerge(CmDataReader cmreader)
    {
      if (cmreader == null)
        return null;

      IDataReader sqlReader = cmreader.Reader;

      try
      {
        ReplicatedRevisionMerge result = new ReplicatedRevisionMerge();

        result.SrcRevId = Convert.ToInt64(CheckNull(sqlReader["fidsourcerevision"]));
        result.DstRevId = Convert.ToInt64(CheckNull(sqlReader["fiddestinationrevision"]));
        result.Type = Convert.ToInt16(CheckNull(sqlReader["itype"]));
        result.LinkRealId = Convert.ToInt64(CheckNull(sqlReader["fidlinkrealization"]));

        return result;
      }
      catch (Exception ex)
      {
        mLog.ErrorFormat( "Error in GetReplicatedRevisionMerge. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
    }

    /// <summary>
    /// Maps a workspace row into OldWorkspace, including its selector blob and client location.
    /// fidowner is converted without CheckNull and must not be NULL.
    /// </summary>
    internal static object GetWorkspace( CmDataReader cmreader )
    {
      if ( cmreader == null )
        return null;

      IDataReader sqlReader = cmreader.Reader;

      OldWorkspace ws = new OldWorkspace();

      try
      {
        ws.ObjId = Convert.ToInt64( CheckNull( sqlReader[ "iobjid" ] ) );
        ws.Name = (string) CheckNull( sqlReader[ "sname" ] );
        ws.SelectorData = (byte[]) CheckNull( sqlReader[ "bselectordata" ] ); 
        ws.SelectorType = Convert.ToInt16( CheckNull( sqlReader[ "iselectortype" ] ) );
        ws.ClientMachine = (string) CheckNull( sqlReader[ "sclientmachine" ] ); 
        ws.ClientPath = (string) CheckNull( sqlReader[ "sclientpath" ] );
        ws.FIdOwner = Convert.ToInt64( sqlReader[ "fidowner" ] );
      }
      catch ( System.Exception ex )
      {
        mLog.ErrorFormat( "Error in GetWorkspace. {0}\n{1}\n", ex.Message , ex.StackTrace );
        throw;
      }
      return ws;
    }

    /// <summary>
    /// Builds a branch head from two GUIDs, one for the branch and one for its head changeset, each
    /// stored as a high and low half. None of the four halves may be NULL.
    /// </summary>
    internal static BranchHead GetBranchHead(RepId repId, CmDataReader cmreader)
    {
        if (cmreader == null)
            return null;
        IDataReader sqlReader = cmreader.Reader;
        BranchHead br = new BranchHead();
        try
        {
            long brghigh = Convert.ToInt64(sqlReader["ibrguidhigh"]);
            long brglow = Convert.ToInt64(sqlReader["ibrguidlow"]);
            br.Branch = GUIDStorer.GuidFromLongs(brghigh, brglow);
            long cghigh = Convert.ToInt64(sqlReader["icsguidhigh"]);
            long cglow = Convert.ToInt64(sqlReader["icsguidlow"]);
            br.Changeset = GUIDStorer.GuidFromLongs(cghigh, cglow);
        }
        catch (System.Exception ex)
        {
            mLog.ErrorFormat("Error in GetBranchHead. {0}\n{1}\n", ex.Message, ex.StackTrace);
            throw;
        }
        return (br);
    }

    /// <summary>
    /// Column ordinals for the revision query, computed once per reader and reused for every row.
    /// Each field holds the position of the column it is named after.
    /// </summary>
    private class RevisionInfoIndexer
    {
      internal int iobjidIndex;
      internal int fiditemIndex;
      internal int fidparentrevisionIndex;
      internal int shashIndex;
      internal int fidbranchIndex;
      internal int fidchangesetIndex;
      internal int isizeIndex;
      internal int itypeIndex;
      internal int dtimestampIndex;
      internal int fidownerIndex;
      internal int fidaclIndex;
      /// <summary>
      /// -1 means the result set has no scomment column; GetRevisionInfo tests for it before
      /// reading a comment.
      /// </summary>
      internal int scommentIndex = -1;

      /// <summary>
      /// Set before any lookup, so Initialize does its work once; a second call returns at once
      /// even if the first call failed partway.
      /// </summary>
      bool mbInitialized;

      internal void Initialize( CmDataReader reader )
      {
        if ( mbInitialized )
          return;

        mbInitialized = true;

        // GetOrdinal throws when a column is absent, so every column up to fidacl is required in
        // any result set mapped by GetRevisionInfo.
        iobjidIndex = reader.Reader.GetOrdinal( "iobjid" );
        isizeIndex = reader.Reader.GetOrdinal( "isize" );
        fiditemIndex = reader.Reader.GetOrdinal( "fiditem" );
        fidparentrevisionIndex = reader.Reader.GetOrdinal( "fidparentrevision" );
        fidbranchIndex = reader.Reader.GetOrdinal( "fidbranch" );
        shashIndex = reader.Reader.GetOrdinal( "shash" );
        fidchangesetIndex = reader.Reader.GetOrdinal( "fidchangeset" );
        itypeIndex = reader.Reader.GetOrdinal( "itype" );
        dtimestampIndex = reader.Reader.GetOrdinal( "dtimestamp" );
        fidownerIndex = reader.Reader.GetOrdinal( "fidowner" );
        fidaclIndex = reader.Reader.GetOrdinal( "fidacl" );

        // scomment is optional: its presence is checked first so that a missing column leaves the
        // -1 marker instead of throwing.
        if ( !ReaderContainsField( reader.Reader, "scomment" ) )
          return;

        scommentIndex = reader.Reader.GetOrdinal( "scomment" );
      }

      /// <summary>
      /// Scans the field names one by one and compares them ignoring case, so a column named
      /// SCOMMENT also matches.
      /// </summary>
      static bool ReaderContainsField( IDataReader reader, string name )
      {
        for ( int i = 0; i < reader.FieldCount; i++ )
        {
          if ( reader.GetName( i ).Equals( name,
              StringComparison.InvariantCultureIgnoreCase ) )
            return true;
        }
        return false;
      }
    }

    /// <summary>
    /// Lets a caller supply an existing RevisionInfo for a given revision id; GetRevisionInfo then
    /// fills that object instead of creating one. Returning null makes it create a new one.
    /// </summary>
    internal interface IRevisionObjectProvider
    {
      RevisionInfo GetRevisionInfo( long iobjid );
    }

    /// <summary>
    /// Shared by every catch block in the class, which logs the message and stack trace here before
    /// rethrowing.
    /// </summary>
    private static readonly ILog mLog = LogManager.GetLogger( typeof( ObjectManager ) );
    }
}
