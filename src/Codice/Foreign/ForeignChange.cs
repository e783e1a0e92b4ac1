namespace Codice.Foreign
{
    /// <summary>
    /// Base of the change records exchanged with the foreign repository. An FsProtection of -1
    /// means no protection was given.
    /// </summary>
    public abstract class ForeignChange
    {
        private string mPath;
        private int mFsProtection;

        public ForeignChange(string path, int fsProtection)
        {
            mPath = path;
            mFsProtection = fsProtection;
        }

        public string Path
        {
            get { return mPath; }
        }

        public int FsProtection
        {
            get { return mFsProtection; }
        }

        public abstract ForeignChangeType Type { get; }
    }
}
