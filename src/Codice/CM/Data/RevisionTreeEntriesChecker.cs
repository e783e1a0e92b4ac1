/*
 * Checks the entries of one directory revision's tree against the database and appends readable
 * error strings to a caller-supplied list. CheckTreeEntries walks the children in order. It
 * records each child's name, revision id and item id through CheckDuplicate, and it queries the
 * revision and item tables to confirm that the referenced rows exist. Duplicates are only
 * collected during the walk and are reported after it ends. Then all six dictionaries are cleared,
 * so nothing carries over into the next call on the same instance.
 */
using System;

using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    /// <summary>
    /// Checker class that encapsulates the logic required to detect integrity errors ( in the database )
    /// relates the data contained in the tree ( content of a Directory Revision )
    /// Checks that the data is present, that it does not appear duplicated, and generates a list of kind ( Error, Data )
    /// </summary>
    public class RevisionTreeEntriesChecker
    {
        #region contructors

        /// <summary>
        /// Internal constructor
        /// </summary>
        /// <param name="dataConn">The Data Connection instance</param>
        /// <param name="conn">The CmConnection instance</param>
        /// <param name="databasename">The name of the Database to be checked</param>
        /// <param name="errors">The list that contains the errors</param>
        internal RevisionTreeEntriesChecker( DataConnection dataConn, CmConnection conn, string databasename, IList errors )
        {
            mDataConn = dataConn;
            mConn = conn;
            mDatabaseName = databasename;
            mErrors = errors;

            // Each pair works together: the cache holds the first child seen for a key, and the
            // duplicates map holds every child sharing that key once a second one appears.
            mCacheName = new Dictionary<object, ChildItem>();
            mDuplicatedNames = new Dictionary<object, List<ChildItem>>();
            mCacheRev = new Dictionary<object, ChildItem>();
            mDuplicatedRevIds = new Dictionary<object, List<ChildItem>>();
            mCacheItem = new Dictionary<object, ChildItem>();
            mDuplicatedItemIds = new Dictionary<object, List<ChildItem>>();
        }

        #endregion

        #region methods

        /// <summary>
        /// Check data related to the tree of a directory revision
        /// </summary>
        /// <param name="dirRevId">The id Of a Directory Revision. To identify the affected revision in the reporting of errors</param>
        /// <param name="children">The list of directory entries</param>
        internal void CheckTreeEntries( long dirRevId, IList children )
        {
            foreach ( ChildItem child in children )
            {
                // Names are checked for every child, xlink entries included, before xlink entries
                // are skipped for the id checks.
                CheckDuplicate( mCacheName, mDuplicatedNames, child.Name, child );
                if ( ChildXlink.IsChildXlinkInfo( child ) )
                    continue;

                long revId = child.FileRevisionId;
                // A negative revision id counts as missing, so the child is reported and skipped
                // and never enters the revision or item caches.
                if ( revId < 0 )
                {
                    mErrors.Add( string.Format(
                        "Name '{0}' loaded by directory revision {1} has a missed revisionId in database {2}.",
                        child.Name, dirRevId, mDatabaseName ) );
                    continue;
                }

                // This runs before the existence query, so a repeated revision id that does not
                // exist is reported as missing for each occurrence and also as duplicated.
                CheckDuplicate( mCacheRev, mDuplicatedRevIds, revId, child );

                long itemId = -1;
                if ( !ExistsRevision( revId, out itemId ) )
                {
                    mErrors.Add( string.Format(
                        "RevId {0} loaded by directory revision {1} does not exist in database {2}.",
                        revId, dirRevId, mDatabaseName ) );
                    continue;
                }

                if ( itemId < 0 )
                {
                    mErrors.Add( string.Format(
                        "RevId '{0}' loaded by directory revision {1} has a missed itemId in database {2}.",
                        revId, dirRevId, mDatabaseName ) );
                    continue;
                }

                // The resolved item id is written back onto the caller's child object before it is
                // used as the duplicate key.
                child.FileItemId = itemId;
                CheckDuplicate( mCacheItem, mDuplicatedItemIds, child.FileItemId, child );
                if ( !ExistsItemId( itemId ) )
                {
                    mErrors.Add( string.Format(
                        "ItemId {0} (revId:{1}) loaded by directory revision {2} does not exist in database {3}.",
                        itemId, revId, dirRevId, mDatabaseName ) );
                }
            }

            // Reporting after the loop yields one error per duplicated key, however many times
            // that key repeats.
            GenerateErrorsForDuplicate( dirRevId );
            ClearDictionaries();
            return;
        }

        #endregion

        private bool ExistsRevision( long revId, out long itemId )
        {
            string query = string.Format(
                "SELECT fiditem FROM revision WHERE iobjid={0}", revId );

            CmDataReader dataReader = mDataConn.ExecuteReader( mConn, query );
            try
            {
                // With no row, the method returns false. A row whose fiditem is null returns true
                // with itemId -1, which the caller reports as a missed itemId.
                if ( !dataReader.Read() )
                {
                    itemId = -1;
                    return false;
                }

                object objItemId = ObjectManager.CheckNull( dataReader.Reader[0] );
                itemId = objItemId == null ? -1 : Convert.ToInt64( objItemId );
            }
            finally
            {
                mDataConn.ReleaseReader( dataReader );
            }

            return true;
        }

        private bool ExistsItemId( long itemId )
        {
            string query = string.Format(
                "SELECT count(*) FROM item WHERE iobjid={0}", itemId );

            object objCount = ObjectManager.CheckNull( mDataConn.ExecuteScalar( mConn, query ) );
            // A null result or a count of zero both mean the item row is absent.
            if ( objCount == null || Convert.ToInt64( objCount ) < 1 )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The keys are boxed values, and boxed longs compare by value, so equal ids collide as
        /// intended. For example, names a, b, a, a leave the cache holding a and b, and leave
        /// duplicates holding a mapped to the first, third and fourth children.
        /// </summary>
        private void CheckDuplicate( Dictionary<object, ChildItem> cache,
            Dictionary<object, List<ChildItem>> duplicates, object key, ChildItem child )
        {
            ChildItem foundChild;
            if ( !cache.TryGetValue( key, out foundChild ) )
            {
                cache[key] = child;
                return;
            }

            List<ChildItem> children;
            if ( !duplicates.TryGetValue( key, out children ) )
            {
                children = new List<ChildItem>();
                children.Add( foundChild );
                duplicates[key] = children;
            }

            children.Add( child );
        }

        private void GenerateErrorsForDuplicate( long dirRevId )
        {
            // The keys of this map are child names, so they are cast back to string here.
            foreach ( string name in mDuplicatedNames.Keys )
            {
                mErrors.Add( string.Format(
                    "Name '{0}' ({1}) loaded by directory revision {2} is duplicated in database {3}.",
                    name, GetRevisionsToString( mDuplicatedNames[name] ), dirRevId, mDatabaseName ) );
            }

            // Count minus one gives the extra occurrences, so three entries sharing a revision id
            // are reported as duplicated 2 time(s).
            foreach ( long revid in mDuplicatedRevIds.Keys )
            {
                mErrors.Add( string.Format(
                    "RevId {0} loaded by directory revision {1} is duplicated {2} time(s) in database {3}.",
                    revid, dirRevId, mDuplicatedRevIds[revid].Count - 1, mDatabaseName ) );
            }

            foreach ( long itemId in mDuplicatedItemIds.Keys )
            {
                mErrors.Add( string.Format(
                    "ItemId {0} ({1}) loaded by directory revision {2} is duplicated in database {3}.",
                    itemId, GetRevisionsToString( mDuplicatedItemIds[itemId] ), dirRevId, mDatabaseName ) );
            }
        }

        /// <summary>
        /// Lists come only from the duplicates maps, which create them with two children, so index
        /// 0 always exists. Two children with revision ids 5 and 9 give "revId:5, revId:9".
        /// </summary>
        private string GetRevisionsToString( List<ChildItem> children )
        {
            string prefix = "revId:";
            string revString = prefix + children[0].FileRevisionId.ToString();
            for ( int i = 1; i < children.Count; i++ )
                revString += ", " + prefix + children[i].FileRevisionId.ToString();

            return revString;
        }

        /// <summary>
        /// Without this, keys from the previous directory revision would be flagged as duplicates
        /// of the next one's entries.
        /// </summary>
        private void ClearDictionaries()
        {
            mCacheName.Clear();
            mDuplicatedNames.Clear();
            mCacheRev.Clear();
            mDuplicatedRevIds.Clear();
            mCacheItem.Clear();
            mDuplicatedItemIds.Clear();
        }

        #region private members

        private DataConnection mDataConn;
        private CmConnection mConn;
        private string mDatabaseName;

        /// <summary>
        /// Keyed by child name, revision id and item id respectively. They are filled during one
        /// CheckTreeEntries call and emptied at its end.
        /// </summary>
        private Dictionary<object, ChildItem> mCacheName;
        private Dictionary<object, List<ChildItem>> mDuplicatedNames;
        private Dictionary<object, ChildItem> mCacheRev;
        private Dictionary<object, List<ChildItem>> mDuplicatedRevIds;
        private Dictionary<object, ChildItem> mCacheItem;
        private Dictionary<object, List<ChildItem>> mDuplicatedItemIds;

        /// <summary>
        /// Shared with the caller and only appended to, never cleared here.
        /// </summary>
        private IList mErrors;

        #endregion
    }
}
