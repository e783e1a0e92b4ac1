namespace Codice.CM.Client.Differences.Merge
{
    using System;
    using System.Text;

    /// <summary>
    /// Holds the merge file component information.
    /// </summary>
    [Serializable]
    public class MergeFileInfo
    {
        /// <summary>
        /// The file path.
        /// </summary>
        public string FileName
        {
            // This returns the stored path.
            get { return mFileName; }
            // Setting the path also sets SymbolicName, but only if SymbolicName is still null.
            set 
            { 
                // The path is stored.
                mFileName = value;
                // A SymbolicName set earlier is kept. Set SymbolicName first if it should differ
                // from the path.
                if (SymbolicName == null)
                    SymbolicName = value;
            }
        }

        /// <summary>
        /// The file protection.
        /// </summary>
        public int FsProtection
        {
            // The value is -1 until it is set.
            get { return mFsProtection; }
            set { mFsProtection = value; }
        }
        
        /// <summary>
        /// The temporal name for the file.
        /// </summary>
        public string SymbolicName
        {
            // This is null until it is set directly or through FileName.
            get { return mSymbolicName; }
            set { mSymbolicName = value; }
        }

        /// <summary>
        /// The hash of the file.
        /// </summary>
        public byte[] Hash
        {
            // The array itself is returned; it is not copied.
            get { return mHash; }
            set { mHash = value; }
        }

        /// <summary>
        /// The file encoding.
        /// </summary>
        public Encoding Encoding
        {
            // This is null until it is set.
            get { return mEncoding; }
            set { mEncoding = value; }
        }

        /// <summary>
        /// Sets the hash of the file from its base64 form.
        /// </summary>
        public void SetHashCode(string hash)
        {
            // A null string clears the hash. Any other string must be valid base64, or
            // Convert.FromBase64String throws a FormatException.
            if (hash != null)
            {
                // The base64 string is decoded into bytes.
                mHash = Convert.FromBase64String(hash);
            }
            else
            {
                // A null input clears the hash.
                mHash = null;
            }
        }
        /// <summary>
        /// These fields hold the stored values.
        /// </summary>
        private string mFileName;
        private string mSymbolicName;
        private byte[] mHash;
        /// <summary>
        /// This is null until it is set.
        /// </summary>
        private Encoding mEncoding = null;

        /// <summary>
        /// -1 is the value before any FsProtection is set.
        /// </summary>
        private int mFsProtection = -1;
    }
}
