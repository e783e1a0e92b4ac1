using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

using DatalayerFs.Caches;

using TreeNode = Codice.CM.Common.Tree.TreeNode;

namespace DatalayerFs.Serializers.Tree
{
    /// <summary>
    /// Reads the blocks of children of the child items file: the int count of children, then a
    /// ChildItemRow per child. The read pointer is taken on first use and kept until Dispose.
    /// </summary>
    internal class ChildItemReader : IDisposable
    {
        internal static ChildItemReader Build(IMemoryMappedStorageFile childItemDataFile)
        {
            return new ChildItemReader(childItemDataFile);
        }

        /// <summary>
        /// One node per child, with the revision id, the name offset in FIdAcl (the caller turns
        /// it into the name) and the type. An xlink child is an XlinkTreeNode whose id is the
        /// offset of the xlink, filled in later.
        /// </summary>
        internal unsafe List<TreeNode> ReadDirectoryNodes(long blockOffset)
        {
            int iniTime = Environment.TickCount;

            byte* pBlock = GetReadPointer() + blockOffset;
            int count = *(int*)pBlock;

            List<TreeNode> result = new List<TreeNode>(count);

            ChildItemRow* pChild = (ChildItemRow*)(pBlock + CommonFormatSizes.TreeHeaderSize);
            for (int i = 0; i < count; i++, pChild++)
            {
                RevisionInfo revInfo = new RevisionInfo();
                revInfo.Id = pChild->RevisionId;
                revInfo.FIdAcl = pChild->NameOffset;

                if (pChild->Type == (byte)ChildType.Directory)
                    revInfo.Type = EnumRevisionType.enDirectory;

                TreeNode node = new TreeNode(string.Empty, revInfo, pChild->ItemFSProtection);

                if (pChild->Type == (byte)ChildType.Xlink)
                {
                    Xlink xlink = new Xlink();
                    xlink.Name = string.Empty;
                    node = new XlinkTreeNode(node, xlink);
                }

                result.Add(node);
            }

            mReadTime += Environment.TickCount - iniTime;
            return result;
        }

        /// <summary>
        /// Returns the revision id of the child with that name, or -1.
        /// </summary>
        internal unsafe int LocateChildRevIdByName(
            long blockOffset,
            string name,
            StringComparison comparison,
            ThreadSafeBidirectionalCache<string, uint> namesCache)
        {
            byte* pBlock = GetReadPointer() + blockOffset;
            int count = *(int*)pBlock;

            ChildItemRow* pChild = (ChildItemRow*)(pBlock + CommonFormatSizes.TreeHeaderSize);
            for (int i = 0; i < count; i++, pChild++)
            {
                string childName;
                if (!namesCache.TryGetReverse(pChild->NameOffset, out childName))
                    continue;

                if (string.Equals(childName, name, comparison))
                    return pChild->RevisionId;
            }

            return -1;
        }

        internal void LogTime()
        {
            mLog.DebugFormat("  Time reading children: {0} ms", mReadTime);
        }

        public void Dispose()
        {
            if (!mbPointerAcquired)
                return;

            mFile.ReleaseReadPointer();
            mbPointerAcquired = false;
        }

        ChildItemReader(IMemoryMappedStorageFile file)
        {
            mFile = file;
        }

        unsafe byte* GetReadPointer()
        {
            if (!mbPointerAcquired)
            {
                long length;
                mPointer = mFile.AcquireReadPointer(out length);
                mbPointerAcquired = true;
            }

            return mPointer;
        }

        readonly IMemoryMappedStorageFile mFile;
        unsafe byte* mPointer;
        bool mbPointerAcquired;
        int mReadTime;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
