/*
 * Holds one changeset read from another version-control system. It stores the revision number,
 * parent number, author, comment, timestamp, change list and root, all set once in a constructor
 * and read through properties. Clear releases the reference-typed data.
 */
using System;
using System.Collections;

namespace Codice.Foreign
{
    public class ForeignChangeset
    {
        public int Revision { get { return mRevision; } }
        public int Parent { get { return mParent; } }
        public string Comment { get { return mComment; } }
        public string Author { get { return mAuthor; } }
        public DateTime Timestamp { get { return mTimestamp; } }
        /// <summary>
        /// ToUniversalTime treats a timestamp whose Kind is Local or Unspecified as local time and
        /// leaves a Utc value unchanged. The same stored value can therefore give different ticks
        /// on machines in different time zones.
        /// </summary>
        public long UtcTicks { get { return mTimestamp.ToUniversalTime().Ticks; }}
        public ArrayList Changes { get { return mChanges; } }
        public string Root { get { return mRoot; } }

        /// <summary>
        /// A changeset built without a parent gets -1 as its parent.
        /// </summary>
        public ForeignChangeset(
            string author,
            string comment,
            DateTime timestamp,
            ArrayList changes,
            string root,
            int revision)
            : this(
            author,
            comment,
            timestamp,
            changes,
            root,
            revision,
            -1)
        {
        }

        public ForeignChangeset(
            string author,
            string comment,
            DateTime timestamp,
            ArrayList changes,
            string root,
            int revision,
            int parent)
        {
            mAuthor = author;
            mComment = comment;
            mTimestamp = timestamp;
            mRoot = root;
            mChanges = changes;
            mParent = parent;
            mRevision = revision;
        }

        /// <summary>
        /// Revision, parent and timestamp are kept, so Revision, Parent and UtcTicks still answer
        /// after the change list, comment, author and root are dropped.
        /// </summary>
        public void Clear()
        {
            mChanges = null;
            mComment = null;
            mAuthor = null;
            mRoot = null;
        }

        int mRevision;
        int mParent;
        string mRoot;
        DateTime mTimestamp;
        string mComment;
        string mAuthor;
        ArrayList mChanges;
    }
}
