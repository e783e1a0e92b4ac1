/*
 * Serializes a GitCommit into the text body of a Git commit object and stores it through the
 * shared MemoryObjectBuilder, returning its SHA-1. GetData writes the lines in order: tree, each
 * parent, author, committer, a blank line, then the message. It encodes the whole text as UTF-8.
 * The tree SHA comes from the caller, so the tree object must be built first.
 */
using System;
using System.Text;
using System.Collections.Generic;

using LibGit2Sharp;

namespace Codice.Foreign
{
    public class CommitBuilder
    {
        public CommitBuilder(MemoryObjectBuilder objBuilder)
        {
            mBuilder = objBuilder;
        }

        public ObjectId Build(GitCommit commit, string tree)
        {
            byte[] data = GetData(commit, tree);
            return mBuilder.WriteObject(GitObjectType.Commit, data, data.Length);
        }

        byte[] GetData(GitCommit commit, string tree)
        {
            StringBuilder data = new StringBuilder();

            WriteTree(data, tree);
            // The first parent comes before the merge parents. Both skip null and
            // ForeignRevision.NO_REVISION, so a commit with neither gets no parent line.
            WriteParent(data, commit.Parent);
            WriteMerges(data, commit.Merges);
            WriteAuthor(data, AUTHOR, commit.AuthorInfo);
            // A commit without committer data reuses the author, so the committer line is always
            // written.
            WriteAuthor(data, COMMITTER, commit.CommitterInfo != null ? 
                                commit.CommitterInfo : commit.AuthorInfo);
            WriteComment(data, commit.Comment);

            return Encoding.UTF8.GetBytes(data.ToString());
        }

        void WriteTree(StringBuilder data, string tree)
        {
            WriteRevision(data, TREE, tree);
        }

        void WriteParent(StringBuilder data, string parent)
        {
            if (parent == null || parent == ForeignRevision.NO_REVISION)
                return;
            WriteRevision(data, PARENT, parent);
        }

        void WriteMerges(StringBuilder data, IEnumerable<string> merges)
        {
            if (merges == null)
                return;

            foreach (string revision in merges)
            {
                WriteParent(data, revision);
            }
        }

        void WriteRevision(StringBuilder data, string key, string id)
        {
            data.AppendFormat("{0} {1}\n", key, id);
        }

        void WriteAuthor(StringBuilder data, string key, GitCommit.UserInfo userInfo)
        {
            long timestamp = GetUnixTimestampFormat(userInfo.Timestamp.UtcDateTime);
            string timeZone = GetTimeZone(userInfo.Timestamp);
            string author = userInfo.Name;
            // A missing email is replaced by the user name followed by a fixed placeholder suffix,
            // so the angle-bracket field is still filled.
            string email = userInfo.Email != null ?
                            userInfo.Email : author + "@.(none)";

            data.AppendFormat("{0} {1} <{2}> {3} {4}\n", 
                key, author, email, timestamp, timeZone);
        }

        void WriteComment(StringBuilder data, string comment)
        {
            // The leading newline makes the blank line that separates the header lines from the
            // message; no trailing newline is added after the message.
            data.AppendFormat("\n{0}", comment);
        }

        string GetTimeZone(DateTimeOffset timestamp)
        {
            // The offset is written as a sign plus hhmm. Example: +02:00 gives "+0200". For
            // -05:30, Hours is -5 and Minutes is -30, giving "-0530". The sign comes from the
            // whole offset, so -00:30 still yields "-0030".
            TimeSpan timeSpan = timestamp.Offset;
            char sign = timeSpan.Ticks < 0 ? '-' : '+';
            int hourOffset = Math.Abs(timeSpan.Hours);
            int minutesOffset = Math.Abs(timeSpan.Minutes);
            return string.Format("{0}{1:D2}{2:D2}",
                sign, hourOffset, minutesOffset);
        }

        long GetUnixTimestampFormat(DateTime timestamp)
        {
            // Seconds since 1970-01-01, taken from the UTC time and truncated by the cast.
            // Example: 00:01:30.9 UTC on that day yields 90.
            return (long)timestamp.Subtract(UNIX_EPOCH).TotalSeconds;
        }

        MemoryObjectBuilder mBuilder;

        const string AUTHOR = "author";
        const string COMMITTER = "committer";
        const string TREE = "tree";
        const string PARENT = "parent";

        static DateTime UNIX_EPOCH = new DateTime(1970, 1, 1, 0, 0, 0);
    }
}
