using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.CM.Data.Security;
using Codice.LogWrapper;

namespace Codice.CM.Data
{
	/// <summary>
	/// Reads an item's revision and branch history. Each revision row also brings its branch, so
	/// branches are gathered alongside revisions and returned after them in one array.
	/// </summary>
	internal class HistoryTreeData
	{
		///////////////////////////////////////////////////////////////////////////////////
		// Public methods
		//

		/// <summary>
		/// Creates a new instance of a HistoryTreeData.
		/// </summary>
		/// <param name="dataConn">The comora DataConnection that will be used to stablish a connection to the database.</param>
		/// <param name="dataQuery">The comora DataQuery that will be used to run queries against the database.</param>
		internal HistoryTreeData(
			DataConnection dataConn,
			IDataQuery dataQuery)
		{
			mDataConn = dataConn;
			mDataQuery = dataQuery;
		}

		/// <summary>
		/// Returns revisions ordered by timestamp then id, followed by the distinct branches they
		/// live on. Returns null when the item has no revisions. Any failure is logged and
		/// rethrown, and the connection is always released.
		/// </summary>
		internal HistoryBase[] GetRevisionHistory(
			RepId repId,
			long itemId,
			RepositorySeidCache repositorySeidCache)
		{
			CmConnection cmConn = mDataConn.GetRepositoryConnection(repId);
			CmDataReader cmReader = null;

			ArrayList historyRevList = new ArrayList();
			ArrayList historyBranchList = new ArrayList();

			try
			{
				// The ordering by timestamp and then revision id gives a stable order when two
				// revisions share a timestamp.
				string sql = string.Format(

					"SELECT    obRe.iobjid as REVID," +
					"    obRe.sname as REVNAME," +
					"    obRe.dtimestamp as REVTIMESTAMP," +
					"   obRe.fidowner as REVOWNER," +
					"   re.fidparentrevision as REVPARENTREVISIONID," +
					"   re.fidbranch as REVBRANCHID," +
					"   re.fidchangeset as CHANGESET," +
					"   re.itype as REVTYPE," +
					"   re.shash as REVHASH," +
					"   re.isize as REVSIZE," +
					"   obBr.iobjid as BRID," +
					"   br.sname as BRNAME," +
					"   obBr.dtimestamp as BRTIMESTAMP," +
					"   obBr.scomment as BRCOMMENT," +
					"   obBr.fidowner as BROWNER," +
					"   br.fidparent as BRPARENTBRANCHID" +
					" FROM revision re" +
					"         inner join object obRe on re.iobjid = obRe.iobjid" +
					"         inner join branch br on re.fidbranch = br.iobjid" +
					"         inner join object obBr on obBr.iobjid=br.iobjid" +
					"   where  re.fiditem = {0} " +
					"   order by obRe.dtimestamp,re.iobjid", itemId);  

				// The reader is released in its own finally so it is closed before the comment
				// query opens a second connection.
				cmReader = mDataConn.ExecuteReader(cmConn, sql);

				try
				{
					while (cmReader.Reader.Read())
					{
						//Revision history
						historyRevList.Add(
							CreateHistoryRevisionFromDatabase(
								repId,
								cmReader.Reader["REVID"],
								cmReader.Reader["REVNAME"],
								cmReader.Reader["REVHASH"],
								cmReader.Reader["REVSIZE"],
								cmReader.Reader["REVTIMESTAMP"],
								cmReader.Reader["REVOWNER"],
								cmReader.Reader["REVPARENTREVISIONID"],
								cmReader.Reader["REVBRANCHID"],
								cmReader.Reader["CHANGESET"],
								cmReader.Reader["REVTYPE"]));

						//Branch History
						HistoryBranch historyBranch =
							CreateHistoryBranchFromDatabase(
								repId,
								cmReader.Reader["BRID"],
								cmReader.Reader["BRNAME"],
								cmReader.Reader["BRTIMESTAMP"],
								cmReader.Reader["BRCOMMENT"],
								cmReader.Reader["BROWNER"],
								cmReader.Reader["BRPARENTBRANCHID"]);

						// Several revisions usually share one branch, so only the first occurrence
						// is kept. Contains relies on HistoryBranch equality. A branch with a NULL
						// id (-1) is never added.
						if (historyBranch.Id != -1 && !historyBranchList.Contains(historyBranch))
							historyBranchList.Add(historyBranch);
					}

				}
				finally
				{
					mDataConn.ReleaseReader(cmReader);
				}

				//Now get the comments
				UpdateCommentInHistory(repId, itemId, historyRevList);

				// Owners are resolved on this same connection, so this must run before the finally
				// releases it.
				return TransformHistoryArrayListInAnArray(
					cmConn, repositorySeidCache, historyRevList, historyBranchList);
			}
			catch(Exception ex)
			{
				log.ErrorFormat("An error occurred in GetRevisionHistory.\n{0}\n{1}",
					ex.Message, ex.StackTrace);
				throw;
			}
			finally
			{
				mDataConn.ReleaseConnection(cmConn);
			}
		}

		/// <summary>
		/// Fills each revision's Comment with the comment of its changeset. Revisions without a
		/// matching changeset keep the empty comment set when they were built.
		/// </summary>
		private void UpdateCommentInHistory(RepId repId, 
												long itemId, 
												IList revs)
		{
			string sCommentSql = string.Format(
				"SELECT      r.iobjid as REVID,      o.scomment AS REVCOMMENT " +
				"FROM revision r          INNER JOIN changeset c ON (r.fidchangeset = c.ichangesetid)" +
				"          INNER JOIN object o ON (c.iobjid = o.iobjid) " +
				"WHERE     r.fiditem = {0} ", itemId);

			Hashtable htCommentByRevId = new Hashtable();

			CmConnection cmConn = mDataConn.GetRepositoryConnection(repId);

			try
			{
				CmDataReader cmReader = mDataConn.ExecuteReader(cmConn, sCommentSql);

				try
				{
					while(cmReader.Reader.Read())
					{
						long iRevId = Convert.ToInt64(cmReader.Reader["REVID"]);
						object oComment = cmReader.Reader["REVCOMMENT"];

						string sComment = IsDbNull(oComment) ? "" : Convert.ToString(oComment);

						// Hashtable.Add throws on a duplicate key. This relies on each revision id
						// appearing only once in the result.
						htCommentByRevId.Add(iRevId,sComment);
					}
				}
				finally
				{
					mDataConn.ReleaseReader(cmReader);
				}
			}
			catch(Exception ex)
			{
				log.ErrorFormat(
					"An error occurred getting revision comments.\n{0}\n{1}",
					ex.Message, ex.StackTrace);
				throw;
			}
			finally
			{
				mDataConn.ReleaseConnection(cmConn);
			}

			// Comments are applied after the connection is released, because only in-memory
			// objects are touched here.
			foreach(Codice.CM.Common.HistoryRevision rev in revs)
			{
				long iRevId = rev.Id;
				if(htCommentByRevId.ContainsKey(iRevId))
				{
					rev.Comment = (string)htCommentByRevId[iRevId];
				}
			}
		}

		///////////////////////////////////////////////////////////////////////////////////
		//
		// Private methods
		//

		/// <summary>
		/// Checks whether the object is a database NULL or not.
		/// </summary>
		/// <param name="obj">The object we want to check.</param>
		/// <returns>true if the object is a database null, false otherwise.</returns>
		private bool IsDbNull(
			object obj)
		{
			return obj == null || obj == DBNull.Value;
		}

		/// <summary>
		/// Creates a history base with the data received from a DataReader.
		/// </summary>
		/// <param name="repId">The repId of the repository the history belongs to.</param>
		/// <param name="colId">The value of the column in which the HistoryBase Id is stored.</param>
		/// <param name="colName">The value of the column in which the HistoryBase Name is stored.</param>
		/// <param name="colTimeStamp">The value of the column in which the HistoryBase Timestamp is stored.</param>
		/// <param name="colComment">The value of the column in which the HistoryBase Comment is stored.</param>
		/// <param name="colOwner">The value of the column in which the HistoryBase Owner is stored.</param>
		private Codice.CM.Common.HistoryBase CreateHistoryBaseFromDatabase(
			RepId repId,
			object colId,
			object colName,
			object colTimeStamp,
			object colComment,
			object colOwner)
		{
			HistoryBase hb = new HistoryBase();
			// NULL columns map to -1, an empty string or DateTime.MinValue, so callers test
			// against these values instead of null.
			hb.Id = (IsDbNull(colId) ? -1 : long.Parse(colId.ToString()));
			hb.Name = (IsDbNull(colName) ? "" : colName.ToString());
			hb.UtcTimeStamp = (IsDbNull(colTimeStamp) ? DateTime.MinValue : DataParam.GetTimeStamp(mDataConn.Provider, colTimeStamp));
			hb.Comment = (IsDbNull(colComment) ? "" : colComment.ToString());

			long ownerId = (IsDbNull(colOwner) ? -1 : long.Parse(colOwner.ToString()));
			
			// The owner is kept as a raw id held in a SEID here.
			// TransformHistoryArrayListInAnArray later replaces it with the resolved SEID by
			// parsing Data back to a long.
			if (ownerId != -1)
				hb.Owner = new Codice.CM.Common.SEID(ownerId.ToString(), false);
			else
				hb.Owner = null;

			hb.RepId  = repId;
			return hb;
		}

		/// <summary>
		/// Returns a Codice.CM.Common.HistoryRevision with the data contained in a DataReader.
		/// </summary>
		/// <param name="repId">The repId of the repository in which the Revision History takes place.</param>
		/// <returns>A Codice.CM.Common.HistoryRevision filled with the data in the DataReader.</returns>
		private Codice.CM.Common.HistoryRevision CreateHistoryRevisionFromDatabase(
			RepId repId,
			object colId,
			object colName,
			object colHash,
			object colSize,
			object colTimeStamp,
			object colOwner,
			object colParentRevisionId,
			object colBranchId,
			object changeset,
			object type)
		{
			Codice.CM.Common.HistoryBase hb = this.CreateHistoryBaseFromDatabase(repId,
				colId,
				colName,
				colTimeStamp,
				"",
				colOwner
				);
			Codice.CM.Common.HistoryRevision rev = new Codice.CM.Common.HistoryRevision();

			long parentId;

			rev.Id = hb.Id;
			rev.Name = hb.Name;
			rev.UtcTimeStamp = hb.UtcTimeStamp;
			rev.Comment = "";
			rev.Owner = hb.Owner;
			rev.RepId = hb.RepId;
			parentId = (IsDbNull(colParentRevisionId) ? -1 : long.Parse(colParentRevisionId.ToString()));
			rev.ParentRevisionId = parentId;

			rev.Hash = IsDbNull(colHash) ? null : Convert.ToString(colHash);
			rev.Size = IsDbNull(colSize) ? -1 : long.Parse(colSize.ToString());

			// Any parent id below -1 is clamped to -1, so -1 is the only "no parent" value callers
			// see.
			if (rev.ParentRevisionId < -1)
				rev.ParentRevisionId = -1;
			
			rev.BranchId = (IsDbNull(colBranchId) ? -1 : long.Parse(colBranchId.ToString()));
			rev.ChangeSet = (IsDbNull(changeset) ? -1 : Convert.ToInt32(changeset));
			rev.IType = (IsDbNull(type) ? -1 : Int32.Parse(type.ToString()));
			return rev;
		}

		/// <summary>
		/// Returns a Codice.CM.Common.HistoryBranch with the data contained in a DataReader.
		/// </summary>
		/// <param name="repId">The repId of the repository in which the Branch History takes place.</param>
		/// <returns>A Codice.CM.Common.HistoryBranch filled with the data in the DataReader.</returns>
		private Codice.CM.Common.HistoryBranch CreateHistoryBranchFromDatabase(
			RepId repId,
			object colId,
			object colName,
			object colTimeStamp,
			object colComment,
			object colOwner,
			object colParentBranchId)
		{
			Codice.CM.Common.HistoryBase hb = this.CreateHistoryBaseFromDatabase(repId,
				colId,colName,colTimeStamp,colComment,colOwner);

			Codice.CM.Common.HistoryBranch br	= new Codice.CM.Common.HistoryBranch();

			br.Id					= hb.Id;
			br.UtcTimeStamp			= hb.UtcTimeStamp;
			br.Comment				= hb.Comment;
			br.Owner				= hb.Owner;
			br.RepId				= hb.RepId;
			br.ParentBranchId		= (IsDbNull(colParentBranchId) ? -1 : long.Parse(colParentBranchId.ToString()));
			br.Name					= hb.Name;

			return br;
		}

		/// <summary>
		/// Obtains the full branch name of a branch: formed by all the parent branches names.
		/// </summary>
		/// <param name="repId">The repId of the repository in which the branch resides.</param>
		/// <param name="brNames">A Dictionary with all the full branch names already processed.</param>
		/// <param name="name">The name of the branch we are processing.</param>
		/// <param name="brId">The id of the branch we are processing.</param>
		/// <param name="parentId">The parent id of the branch we are processing.</param>
		/// <returns>The full branch name of the branch.</returns>
		private string GetBranchName(
			RepId repId,
			Dictionary<long, string> brNames,
			string name,
			long brId,
			long parentId)
		{
			// The cache makes each branch's full name built once. Only names of branches that have
			// a parent are cached, and root names are rebuilt each time.
			if (brNames.ContainsKey(brId))
				return brNames[brId];

			// A root branch gets a leading slash. For example, child "task" of root "main" becomes
			// "/main/task".
			if (parentId == -1)
				return "/" + name;
			
			// Each missing ancestor costs one GetBranchInfo query, recursing until a branch with
			// parent -1 is reached.
			BranchInfo parentInfo = mDataQuery.GetBranchInfo(repId, parentId);

			string brName = GetBranchName(
				repId,
				brNames,
				parentInfo.Name,
				parentInfo.Id,
				parentInfo.ParentBranchId);

			string fullBrName = brName + "/" + name;
			brNames.Add(brId, fullBrName);
			return fullBrName;
		}

		/// <summary>
		/// Flattens the lists into one array in the order given, resolving owners and replacing
		/// branch names with full paths. Returns null, not an empty array, when every list is
		/// empty.
		/// </summary>
		private HistoryBase[] TransformHistoryArrayListInAnArray(
			CmConnection conn,
			RepositorySeidCache repositorySeidCache,
			params ArrayList[] HistorysList)
		{
			int iSizeAllList = 0;
			HistoryBase[] vHistorys;
			int iCounter = 0;
			Dictionary<long, string> dicBrFullNames;

			foreach (ArrayList vel in HistorysList)
				iSizeAllList += vel.Count;

			if (iSizeAllList==0)
				return null;

			vHistorys = new HistoryBase[iSizeAllList];
			iCounter = 0;
			dicBrFullNames = new Dictionary<long, string>();

			foreach (ArrayList vhb in HistorysList)
			{
				foreach (HistoryBase hb in vhb)
				{
					if(hb.Owner != null)
					{
						// Owner.Data holds the numeric id written by
						// CreateHistoryBaseFromDatabase, so long.Parse assumes no resolved SEID
						// has reached this point.
						hb.Owner = Codice.CM.Data.Security.SeidReader.GetSeidFromId(
							this.mDataConn,
							conn,
							repositorySeidCache.GetCache(hb.RepId),
							long.Parse(hb.Owner.Data));
					}

					if(hb is HistoryBranch)
					{
						HistoryBranch br = hb as HistoryBranch;
						br.Name = GetBranchName(
							br.RepId,
							dicBrFullNames,
							hb.Name,
							br.Id,
							br.ParentBranchId);
					}

					vHistorys[iCounter++] = hb;
				}
			}

			return vHistorys;
		}

		private DataConnection mDataConn;

		private IDataQuery mDataQuery;

		private static ILog log = LogManager.GetLogger("DataLayerSQL");
	}
}
