/*
 * Holds the author, comment and timestamp of a Plastic changeset, set once in the constructor and
 * exposed read-only.
 */
using System;

namespace Codice.Foreign
{
    public class PlasticChangeset
    {
        public PlasticChangeset(
            string author,
            string comment,
            DateTime timestamp)
        {
            mAuthor = author;
            mComment = comment;
            mTimestamp = timestamp;
        }

        public string Comment { get { return mComment; } }
        public string Author { get { return mAuthor; } }
        public DateTime Timestamp { get { return mTimestamp; } }

        DateTime mTimestamp;
        string mComment;
        string mAuthor;
    }
}
