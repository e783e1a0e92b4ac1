/*
 * Holds one file system entry as a value: read-only flag, directory flag, modification time, name,
 * size, protection bits and symlink flag, all set only through the constructor. The shared Missing
 * instance has an empty name and stands for an entry that was not found. IsMissing is true both
 * for Missing and for default(FsNode), whose name is null.
 */
using System;

namespace Codice.Client.Common
{
    public struct FsNode
    {
        public static readonly FsNode Missing;

        public bool ReadOnly { get { return mbReadOnly; } }
        public bool IsDir { get { return mbIsDir; } }
        public DateTime LastModifiedUtc { get { return mLastModified; } }
        public string Name { get { return mName; } }
        public long Size { get { return mSize; } }
        public int Protection { get { return mProtection; } }
        public bool IsSymlink { get { return mbIsSymlink; } }

        static FsNode()
        {
            Missing = new FsNode();
            Missing.mName = string.Empty;
            // Missing's timestamp is taken once, when the type is first initialised, and in local
            // time.
            Missing.mLastModified = System.DateTime.Now;
        }

        public FsNode(
            bool bReadOnly,
            bool bIsDir,
            System.DateTime lastModifiedUtc,
            string name,
            long size,
            int protection,
            bool bIsSymlink)
        {
            mbReadOnly = bReadOnly;
            mbIsDir = bIsDir;
            mLastModified = lastModifiedUtc;
            mName = name;
            mSize = size;
            mProtection = protection;
            mbIsSymlink = bIsSymlink;
        }

        public bool IsMissing
        {
            get
            {
                if (Name == null)
                    return true;

                // Any node whose name is empty counts as missing. For example, a node built with
                // name "" reports IsMissing true even when its other fields are set.
                return Name == Missing.Name;
            }
        }

        bool mbReadOnly;
        bool mbIsDir;
        DateTime mLastModified;
        string mName;
        long mSize;
        int mProtection;
        bool mbIsSymlink;
    }
}
