/*
 * Holds a Git commit: revision, first parent, comment, extra merge parents, and author and
 * committer identities. The constructor records the author with an empty email. SetAuthorInfo and
 * SetCommitterInfo each replace an identity with a new immutable UserInfo, and AddMerge appends
 * merge sources. Clear drops every reference so the data can be released.
 */
using System;
using System.Collections.Generic;

namespace Codice.Foreign
{
    public class GitCommit
    {
        /// <summary>
        /// A UserInfo cannot change once built, and its internal constructor keeps creation inside
        /// this assembly.
        /// </summary>
        public class UserInfo
        {
            public string Name { get { return mName; } }
            public string Email { get { return mEmail; } }
            public DateTimeOffset Timestamp { get { return mTimestamp; } }

            internal UserInfo(string name, string email, DateTimeOffset timestamp)
            {
                mName = name;
                mEmail = email;
                mTimestamp = timestamp;
            }

            string mName;
            string mEmail;
            DateTimeOffset mTimestamp;
        }

        public string Revision { get { return mRevision; } }
        public string Parent { get { return mParent; } }
        public string Comment { get { return mComment; } }
        /// <summary>
        /// Uses the timestamp's own offset to get UTC ticks, so the result does not depend on the
        /// machine's time zone.
        /// </summary>
        public long UtcTicks { get { return mAuthor.Timestamp.UtcTicks;} }
        /// <summary>
        /// Null until AddMerge is first called.
        /// </summary>
        public IEnumerable<string> Merges { get { return mMerges; } }

        public UserInfo AuthorInfo { get { return mAuthor; } }
        /// <summary>
        /// Null until SetCommitterInfo is called, because the constructor sets only the author.
        /// </summary>
        public UserInfo CommitterInfo { get { return mCommitter; } }

        public GitCommit(
            string author,
            string comment,
            DateTime timestamp,
            string revision,
            string parent)
        {
            mParent = parent;
            mRevision = revision;
            mComment = comment;
            // The DateTime is converted to a DateTimeOffset here. A Utc value gets offset zero,
            // while a Local or Unspecified value gets the machine's local offset, and that offset
            // then fixes UtcTicks.
            SetAuthorInfo(author, string.Empty, timestamp);
        }

        public void AddMerge(string sourceRevision)
        {
            if (mMerges == null)
                mMerges = new List<string>();

            mMerges.Add(sourceRevision);
        }

        public void SetAuthorInfo(string name, string email, DateTimeOffset timestamp)
        {
            mAuthor = new UserInfo(name, email, timestamp);
        }

        public void SetCommitterInfo(string name, string email, DateTimeOffset timestamp)
        {
            mCommitter = new UserInfo(name, email, timestamp);
        }

        /// <summary>
        /// After this call, AuthorInfo and CommitterInfo return null.
        /// </summary>
        public void Clear()
        {
            mMerges = null;
            mComment = null;
            mAuthor = null;
            mCommitter = null;
            mRevision = null;
            mParent = null;
        }

        string mRevision;
        string mParent;
        List<string> mMerges;

        string mComment;

        UserInfo mAuthor;
        UserInfo mCommitter;
    }
}
