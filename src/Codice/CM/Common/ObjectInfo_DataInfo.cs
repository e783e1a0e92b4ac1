using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Information about the data associated with an item
    /// </summary>
    [Serializable]
    public abstract class BaseObjectDataInfo : ObjectInfo
    {
        /// <summary>
        /// Get the raw data associated with the object
        /// </summary>
        /// <returns>The data bytes</returns>
        protected abstract byte[] GetData();

        /// <summary>
        /// Set the raw data associated with the object
        /// </summary>
        /// <param name="data">The data bytes</param>
        protected abstract void SetData(byte[] data);

        /// <summary>
        /// Get or set the raw data associated with the object
        /// </summary>
        public byte[] Data { get { return GetData(); } set { SetData(value); } }

        /// <summary>
        /// Id of the data
        /// </summary>
        public long Id = -1;

        /// <summary>
        /// This indicates whether or not the data is compressed
        /// </summary>
        public EnumCompressionType CompressionType;

        /// <summary>
        /// This indicates whether or not this is the last data segment
        /// </summary>
        public bool bLastSegment;

        /// <summary>
        /// This indicates the type of data
        /// </summary>
        public EnumDataType DataType;
    }

    /// <summary>
    /// Information about binary, text, xml or other data
    /// </summary>
    [Serializable]
    public class ObjectDataInfo : BaseObjectDataInfo
    {
        /// <summary>
        /// Get the raw data associated with the object's revision
        /// </summary>
        /// <returns>The data bytes</returns>
        protected override byte[] GetData()
        {
            // Returns the stored array itself, so changes made through Data are seen by every
            // holder of it.
            return mData;
        }

        /// <summary>
        /// Set the raw data associated with the object's revision
        /// </summary>
        /// <param name="data">The data bytes</param>
        protected override void SetData(byte[] data)
        {
            mData = data;
        }

        /// <summary>
        /// This indicates whether or not the data is considered binary data
        /// </summary>
        public bool bBinary;

        /// <summary>
        /// Raw data of the object
        /// </summary>
        public byte[] mData;
    }

    /// <summary>
    /// Information about binary, text, xml or other data
    /// Keeps the total length of the data
    /// </summary>
    public class ObjectDataInfoWithSize : ObjectDataInfo
    {
        /// <summary>
        /// Total data length of the data
        /// </summary>
        public int Length;
    }

    /// <summary>
    /// Information about the data of a revision of a directory item
    /// </summary>
    [Serializable]
    public class DirectoryRevisionDataInfo : BaseObjectDataInfo
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="data">Directory children items.</param>
        public DirectoryRevisionDataInfo(ChildItem[] data) 
        {
            // The array is stored as given, not copied; callers that keep it share it with this
            // object. A null array is allowed and counts as an empty directory.
            mItems = data;
        }

        /// <summary>
        /// Get the raw data associated with the object's revision
        /// </summary>
        /// <returns>The data bytes</returns>
        protected override byte[] GetData()
        {
            // A directory revision has no raw byte data; its content is the child items, so Data
            // always reads as null here.
            return null;
        }

        /// <summary>
        /// Set the raw data associated with the object's revision
        /// </summary>
        /// <param name="data">The data bytes</param>
        protected override void SetData(byte[] data)
        {
        }

        /// <summary>
        /// This indexer gets/sets an item in the directory.
        /// </summary>
        public ChildItem this[int index] 
        { 
            get { return mItems[index]; }
            set { mItems[index] = value; }
        }

        /// <summary>
        /// This property provides the number of records in the directory.
        /// </summary>
        public int Length
        {
            // A null item array counts as zero children, so Length, AddItem and RemoveItem never
            // need a separate null check.
            get { if (mItems == null) return 0; return mItems.Length; }
        }

        /// <summary>
        /// Set the items for the directory.
        /// </summary>
        public ChildItem[] Items
        {
            // Replacing the items resets the sorted flag, so the next hash sorts again.
            set { mItems = value; mAreSorted = false; }
        }

        // CalcHashCode

        public string CalcHashCode(bool isFIPSCompliant)
        {
            // An empty or null directory hashes to an empty string, not to the hash of zero bytes.
            if (mItems == null || mItems.Length == 0)
                return string.Empty;

            // Children are sorted by name first, so the hash does not depend on the order in which
            // they were added. Sorting reorders mItems in place for later callers too.
            SortChildren();

            System.Collections.ArrayList arrAllData = new System.Collections.ArrayList();

            int iAllLength = 0;
            for(int i = 0; i < mItems.Length; i++) 
            {
                byte[] childData = GetChildItemData(mItems[i]);

                arrAllData.Add(childData);
                // The total length is summed first so the buffer below can be allocated once at
                // its exact size.
                iAllLength += childData.Length;
            }

            byte[] allData = new byte[iAllLength];
            int iCopied = 0;
            foreach(byte[] childData in arrAllData)
            {
                // Each child's bytes are placed end to end with no separator between children. For
                // example "a,1,X" followed by "b,2,Y" hashes as "a,1,Xb,2,Y".
                childData.CopyTo(allData, iCopied);
                iCopied +=childData.Length;
            }
            // Which hash algorithm is used depends on the FIPS flag, so the two modes give
            // different hashes for the same directory.
            byte[] hashData = Codice.Utils.CryptoServices.GetHashAlgorithm(isFIPSCompliant).ComputeHash(allData);
            // The digest is returned Base64-encoded so it can be stored and compared as a string.
            return System.Convert.ToBase64String(hashData);
        }

        /// <summary>
        /// This method will convert a Child Item into an array of bytes for inclusion in the
        /// hash calculation
        /// </summary>
        /// <param name="item">The item of which to create the data array</param>
        /// <returns>An array of the data, not end-to-end</returns>
        private static byte[] GetChildItemData(ChildItem item)
        {
            // Each child is encoded as "name,fileItemId,protection". Changing this format or its
            // order changes every directory hash already computed.
            string strData = string.Format("{0},{1},{2}",
    item.Name, item.FileItemId, item.ItemFSProtection);

            char[] chars = strData.ToCharArray();

            byte[] finaldata = new byte[chars.Length];
            for (int i = 0; i < chars.Length; ++i)
            {
                // Each UTF-16 char is cut to its low byte, so non-Latin-1 names lose their high
                // byte. Changing this encoding changes existing hashes.
                finaldata[i] = (byte)chars[i];
            }

            return finaldata;
        }

        ///////////////////////////////////////////////////////////////
        // AddItem
        ///////////////////////////////////////////////////////////////

        public void AddItem(ChildItem item)
        {
            // Appending breaks name order, so the next hash must sort again.
            mAreSorted=false;
            ChildItem[] newItems;

            if (Length == 0)
                newItems = new ChildItem[1];
            else
                newItems = new ChildItem[Length + 1];

            int iNewIdx = 0;
            if (Length > 0)
            {
                for (int i = 0; i < Length; i++)
                {
                    ChildItem old = this[i];
                    newItems[iNewIdx++] = old;
                }
            }
            // The new item always goes last; duplicate names are not checked.
            newItems[iNewIdx] = item;
            Items = newItems;
        }

        ///////////////////////////////////////////////////////////////
        // RemoveItem
        ///////////////////////////////////////////////////////////////

        public ChildItem RemoveItem(string itemName)
        {
            if (Length == 0)
                return null;

            // Search for the item
            ChildItem removedItem = null;
            for (int i = 0; i < Length; i++) 
            {
                // Only the first child with an exactly equal, case-sensitive name is removed.
                if (this[i].Name.Equals(itemName))
                {
                    removedItem = this[i];
                    // The slot is set to null as a marker so the copy below can skip it.
                    this[i] = null;
                    break;
                }
            }
            
            if (removedItem == null)
                return null;

            // Create the new items array                     
            ChildItem[] newItems = new ChildItem[Length - 1];
            int iNewIdx = 0;
            for (int i = 0; i < Length; i++)
            {
                ChildItem item = this[i];
                if (item == null)
                    continue;
                newItems[iNewIdx++] = item;
            }

            // Set new items
            Items = newItems;
            mAreSorted=false;

            return removedItem;
        }

        private void SortChildren()
        {
            // Sorting is skipped while the flag says the current order is still valid.
            if (mAreSorted)
                return;

            System.Collections.ArrayList items=new System.Collections.ArrayList(mItems);
            items.Sort(new ChildrenComparer());

            mItems=(ChildItem[])items.ToArray(typeof(ChildItem));

            mAreSorted=true;
        }

        private class ChildrenComparer : System.Collections.IComparer
        {
            public int Compare(object x, object y)
            {
                // Names are compared with culture-sensitive string.Compare, so the sort order, and
                // therefore the hash, can depend on the current culture.
                return string.Compare(((ChildItem)x).Name, ((ChildItem)y).Name);
            }
        }

        /// <summary>
        /// All the information for every item (files and directories) in this
        /// directory, at this revision.
        /// </summary>
        private ChildItem[] mItems;

        /// <summary>
        /// Indicates whether the items are sorted or not.
        /// </summary>
        private bool mAreSorted = false;
    }
}
