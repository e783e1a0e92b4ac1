using System;
using System.IO;

namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// Class that store the information of a file
    /// </summary>
    public class GenericFile : IFileDiffComparable
    {
        /// <summary>
        /// Hash of the data
        /// </summary>
        public byte[] Hash
        {
            get
            {
                // Hash is computed on first use and cached; mSourceData must not change
                // afterwards.
                if (mHash == null)
                    mHash = HashAlgorithmProvider.GetHashAlgorithm().ComputeHash(mSourceData);
                return mHash;
            }
        }

        /// <summary>
        /// Size of file
        /// </summary>
        public virtual int Size
        {
            get { return mSourceData.Length; }
        }

        /// <summary>
        /// Number of elements in the file
        /// </summary>
        public virtual int NumElements
        {
            // Each byte is one element, so byte files are compared byte by byte.
            get { return mSourceData.Length; }
        }

        /// <summary>
        /// Gets the information of an element in the specified index
        /// </summary>
        /// <param name="index">Index of element</param>
        /// <returns>Element in the specified index</returns>
        public virtual Object GetElement(int index)
        {
            return mSourceData[index];
        }

        /// <summary>
        /// Class constructor
        /// </summary>
        protected GenericFile()
        {
        }

        /// <summary>
        /// Loads data file from disk
        /// </summary>
        /// <param name="fileName">File name</param>
        public GenericFile(string fileName)
        {
            FileStream fstreamIn = new FileStream(
                fileName, FileMode.Open, FileAccess.Read, FileShare.Read);

            BinaryReader reader = new BinaryReader(fstreamIn);

            // Cast limits files to int range; larger lengths would overflow.
            int dataSize = (int)fstreamIn.Length;
            mSourceData = reader.ReadBytes(dataSize);

            reader.Close();
            fstreamIn.Close();
        }

        /// <summary>
        /// Saves the information of the file on apath
        /// </summary>
        /// <param name="fileName">Path where save the file</param>
        public virtual void SaveAs(string fileName)
        {            
            FileStream fs = new FileStream(
                fileName, FileMode.Create, FileAccess.Write, FileShare.Read);
            BufferedStream outStream = new BufferedStream(fs);
            outStream.Write(mSourceData, 0, Size);
            outStream.Close();
            fs.Close();
        }

        /// <summary>
        /// Checks if two files are the same one
        /// </summary>
        /// <param name="file">File to compare</param>
        /// <returns>true if it is the same file</returns>
        public virtual bool Equals(IDiffComparable file)
        {
            GenericFile destination = file as GenericFile;

            if (destination == null) return false;

            // Size is checked first so the hash is computed only when sizes match.
            if (destination.Size != Size) return false;

            return EqualsHash(destination.Hash, Hash);
        }

        /// <summary>
        /// Check if the two hashes are equals
        /// </summary>
        /// <param name="hash1">First hash</param>
        /// <param name="hash2">Second hash</param>
        /// <returns>true if hashes are equals</returns>
        protected virtual bool EqualsHash(byte[] hash1, byte[] hash2)
        {
            // Hashes of different algorithms have different lengths and never compare equal.
            if (hash1.Length != hash2.Length) return false;

            for (int i = 0; i < hash1.Length; i++)
            {
                if (hash1[i] != hash2[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Variable for the hash code (1st param). Useful to cache it
        /// </summary>
        protected byte[] mHash = null;
        protected byte[] mSourceData;
    }
}
