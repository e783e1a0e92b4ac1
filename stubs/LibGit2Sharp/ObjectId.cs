// Stands in for the LibGit2Sharp fork the Git server code was written against: its ObjectId.
// Parsing and formatting hand on to the stock LibGit2Sharp ObjectId.
extern alias stock;

using System;

namespace LibGit2Sharp
{
    /// <summary>
    /// A git object id (SHA-1).
    /// </summary>
    public sealed class ObjectId : IEquatable<ObjectId>
    {
        public ObjectId(string sha)
        {
            mId = new stock::LibGit2Sharp.ObjectId(sha);
        }

        public ObjectId(byte[] rawId)
        {
            mId = new stock::LibGit2Sharp.ObjectId(rawId);
        }

        internal ObjectId(stock::LibGit2Sharp.ObjectId id)
        {
            mId = id;
        }

        public static ObjectId Zero = new ObjectId(new byte[RAW_SIZE]);

        public string Sha { get { return mId.Sha; } }

        public byte[] RawId { get { return mId.RawId; } }

        internal stock::LibGit2Sharp.ObjectId Stock { get { return mId; } }

        public bool Equals(ObjectId other)
        {
            return other is not null && mId.Equals(other.mId);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ObjectId);
        }

        public override int GetHashCode()
        {
            return mId.GetHashCode();
        }

        public override string ToString()
        {
            return mId.Sha;
        }

        internal const int RAW_SIZE = 20;

        readonly stock::LibGit2Sharp.ObjectId mId;
    }
}
