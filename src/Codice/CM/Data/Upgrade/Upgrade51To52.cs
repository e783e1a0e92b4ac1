/*
 * Converts a repository's per-row children records into blobs. It collects the ids of every
 * directory revision, then works in blocks of 100. For each directory it reads the childrenitem
 * rows, turns them into ChildItem or ChildXlink objects, encodes them with ChildrenBlobber and
 * saves the block through BlobStore. The set of directory ids is used again while reading children
 * to flag which entries are directories, so it must be filled first. Nothing is done at the
 * repositories level.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Data.Upgrade
{
    internal class Upgrade51To52 : BaseUpgradeCommand
    {
        internal Upgrade51To52()
        {
            mTargetDatabaseVersion = 52;
        }

        /// <summary>
        /// Called for every repository so that each one gets a new blobber and store, built from
        /// the objects base Initialize set; it must run after that.
        /// </summary>
        void Initialize()
        {
            mBlobber = new ChildrenBlobber();
            mBlobStore = new BlobStore(mDataConn, mSqlDataStore, mDataQuery);
        }

        internal override bool UpgradeRepositories()
        {
            return true;
        }

        internal override bool UpgradeRepository(RepId repId)
        {
            mLog.InfoFormat("Upgrading Repository " + repId.ToString() +
                " from version 51 to version 52. Blobbing the childrenitems");

            Initialize();
            try
            {
                // The set's keys are sorted so that blocks proceed in ascending revision id order.
                mDirRevsCache = GetDirectoriesToBlob(repId);
                List<long> dirRevIds = new List<long>(mDirRevsCache.Keys);
                dirRevIds.Sort();
                ProcessUpgrade(repId, dirRevIds);

                mLog.Info("Done!");
                return true;
            }
            catch (Exception)
            {
                // Logged and rethrown, so version 52 is not recorded for this repository.
                mLog.Error("Error upgrading repository " + repId.ToString() +
                    " from version 51 to version 52. Error blobbing the childrenitems.");
                throw;
            }
        }

        void ProcessUpgrade(RepId repId, List<long> dirRevIds)
        {
            // The loop runs until a block reports reaching the end; an empty id list still runs
            // one block, which saves an empty list.
            int index = 0;
            bool bContinue = true;

            do
            {
                bContinue = ProcessBlockUpgrade(repId, dirRevIds, index);
                index++;
            } while (bContinue);
        }

        bool ProcessBlockUpgrade(RepId repId, List<long> dirRevIds, int index)
        {
            // With 250 ids, the blocks cover [0,100), [100,200) and [200,250), and the third
            // returns false. With exactly 200 ids, the second block ends at Count and stops the
            // loop.
            int iFrom = index * MAX_BLOCK_UPGRADES;
            int iTo = iFrom + MAX_BLOCK_UPGRADES;

            if (iTo > dirRevIds.Count)
            {
                iTo = dirRevIds.Count;
            }

            mLog.InfoFormat("Going to process from {0} to {1} (directory revisions)",
             iFrom, iTo);

            List<ObjectData> objDataList = new List<ObjectData>();
            // One connection serves the reads of the whole block and is released before the save,
            // so the store does its writes separately.
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                for (int i = iFrom; i < iTo; i++)
                {
                    objDataList.Add(BlobChildrenItems(conn, repId, dirRevIds[i]));
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            mLog.DebugFormat("Blobs created.");
            ((BlockStorer.ISaveDirectoryChildren)mBlobStore).SaveDirectoriesChildren(repId, objDataList);
            mLog.DebugFormat("Blobs stored.");

            return (iTo != dirRevIds.Count);
        }

        Dictionary<long, object> GetDirectoriesToBlob(RepId repId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            CmDataReader reader = null;

            try
            {
                Dictionary<long, object> dirRevCache = new Dictionary<long, object>();
                // Only the ids matter; the values are null, which makes the dictionary a set.
                reader = mDataConn.ExecuteReader(conn, "SELECT iobjid FROM revision WHERE itype = " +
                    (int)EnumRevisionType.enDirectory);

                while (reader.Read())
                {
                    dirRevCache[reader.Reader.GetInt64(0)] = null;
                }

                return dirRevCache;
            }
            finally
            {
                mDataConn.ReleaseReader(reader);
                mDataConn.ReleaseConnection(conn);
            }
        }

        ObjectData BlobChildrenItems(
            CmConnection conn,
            RepId repId,
            long dirRevId)
        {
            List<ChildItem> list = new List<ChildItem>();
            CmDataReader reader = null;

            try
            {
                reader = mDataConn.ExecuteReader(conn,
                    "SELECT sname, fiditem, fitemfsprotection FROM childrenitem where fidrevision=" + dirRevId.ToString());

                while (reader.Read())
                {
                    list.Add(ReadChildItem( reader, dirRevId ));
                }
            }
            finally
            {
                mDataConn.ReleaseReader(reader);
            }

            int orig_size;
            bool targetUseCompression;

            // GetData returns the encoded bytes and reports the unencoded size and whether
            // compression was used; all three go into the ObjectData.
            byte[] blob = mBlobber.GetData(list, out orig_size, out targetUseCompression);

            // Each blob gets a fresh repository object id and refers to the directory revision it
            // came from.
            return BlockStorer.BuildObjectDataForChildrenItems(
                mDataQuery.GetNextRepositoryObjectId(repId),
                dirRevId,
                blob,
                orig_size,
                targetUseCompression);
        }

        ChildItem ReadChildItem(
            CmDataReader reader,
            long dirRevId)
        {
            string name = reader.Reader.GetString(0);
            long fileRevId = reader.Reader.GetInt64(1);
            int itemFsProtection = ReadItemFsProtection(reader);

            // Names with an xlink prefix become ChildXlink, without the fiditem value or the
            // directory flag.
            Xlink xlink = XlinkParser.Parse(name);

            if (xlink != null)
            {
                return new ChildXlink(xlink, dirRevId, itemFsProtection);        
            }

            ChildItem ret = new ChildItem();
            ret.Name = name;
            ret.DirectoryRevisionId = dirRevId;
            ret.FileRevisionId = fileRevId;
            ret.ItemFSProtection = itemFsProtection;
            // An entry is a directory when its fiditem is itself a directory revision id, which is
            // why mDirRevsCache is built before blobbing.
            ret.IsDirectory = mDirRevsCache.ContainsKey(ret.FileRevisionId);

            return ret;
        }

        int ReadItemFsProtection(CmDataReader reader)
        {
            object obj = reader.Reader.GetValue(2);

            // A missing protection value is stored as -1.
            if (obj == null || obj == DBNull.Value)
            {
                return -1;
            }

            return Convert.ToInt32(obj);
        }

        class XlinkParser
        {
            private XlinkParser() { }

            private static bool IsXlink(string xlinkspec)
            {
                return xlinkspec.StartsWith(READONLY_XLINK) ||
                        xlinkspec.StartsWith(WRITABLE_XLINK);
            }

            /// <summary>
            /// Expects prefix:guid:name:root@changesetguid@repository@server. For name, root,
            /// repository and server parts lib, /src, main and relserver, the result has Name lib,
            /// Root /src, RepSpec main on relserver and RelativeServer true. A name cannot hold ':'
            /// and a root cannot hold '@'. A missing separator or invalid GUID text throws, which
            /// fails the repository's upgrade.
            /// </summary>
            internal static Xlink Parse(string xlinkspec)
            {
                if (!IsXlink(xlinkspec))
                    return null;

                Xlink xlink = new Xlink();

                // Checked on the full spec; wxlink: does not start with xlink:, so only the
                // writable prefix sets this flag.
                if (xlinkspec.StartsWith(WRITABLE_XLINK))
                    xlink.Writable = true;

                xlinkspec = xlinkspec.Substring(xlinkspec.IndexOf(":") + 1);

                string strGuid = xlinkspec.Substring(0, xlinkspec.IndexOf(":"));

                xlink.GUID = new Guid(strGuid);

                xlinkspec = xlinkspec.Substring(strGuid.Length + 1);

                xlink.Name = xlinkspec.Substring(0, xlinkspec.IndexOf(":"));

                xlinkspec = xlinkspec.Substring(xlink.Name.Length + 1);

                xlink.Root = xlinkspec.Substring(0, xlinkspec.IndexOf("@"));

                xlinkspec = xlinkspec.Substring(xlink.Root.Length + 1);

                string strChangeset = xlinkspec.Substring(0, xlinkspec.IndexOf("@"));

                xlink.ChangesetGuid = new Guid(strChangeset);

                xlinkspec = xlinkspec.Substring(strChangeset.Length + 1);

                // Only the first two '@' parts are used; with fewer than two parts, split[1]
                // throws.
                string[] split = xlinkspec.Split('@');

                xlink.RepSpec = new RepositorySpec();
                xlink.RepSpec.Name = split[0];
                xlink.RepSpec.Server = split[1];

                xlink.RelativeRepository = (xlink.RepSpec.Name == RELATIVE_REPO);
                xlink.RelativeServer = (xlink.RepSpec.Server == RELATIVE_SERVER);

                return xlink;
            }

            static string WRITABLE = "wxlink";
            static string READONLY = "xlink";

            static string WRITABLE_XLINK = WRITABLE + ":";
            static string READONLY_XLINK = READONLY + ":";

            static string RELATIVE_REPO = "relrepo";
            static string RELATIVE_SERVER = "relserver";
        }

        /// <summary>
        /// Number of directory revisions blobbed and saved per block.
        /// </summary>
        private const int MAX_BLOCK_UPGRADES = 100;

        /// <summary>
        /// Filled per repository by UpgradeRepository and read by ReadChildItem.
        /// </summary>
        Dictionary<long, object> mDirRevsCache;
        BlobStore mBlobStore;
        ChildrenBlobber mBlobber;
    }
}
